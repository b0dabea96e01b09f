/*
 * Partitions the plane into a growable grid of 300 by 200 cells. Each cell holds a Cluster of the
 * nodes and edges whose bounds reach into it, so hit tests and rectangle queries look only at
 * nearby cells. XYArray stores the grid, Quadrant grows it with Cover before each insertion and
 * maps coordinates to cells with SubspaceIndex. Space fills the grid from a Graph in its
 * constructor and then selects nodes or edges in a rectangle. It uses each element's Mark flag so
 * that an element spanning several cells is reported once.
 */
namespace Quest.Graph2D {
  using System.Drawing;
  using System.Collections;

  #region class XYArray
  /// <summary>
  /// Row-major grid: cell (x, y) sits at slot x + y * LengthX, so with LengthX 3 the cell (1, 2) is
  /// slot 7. A zero or negative size leaves the storage null, and any indexing then throws.
  /// </summary>
  public class XYArray {

    public int LengthX;
    public int LengthY;

    private IGraphElement[] pItems;

    public XYArray (int aLengthX, int aLengthY) {
      
      LengthX = aLengthX;
      LengthY = aLengthY;

      int count = aLengthX * aLengthY;
      if (count > 0) {
        pItems = new IGraphElement[count];
        System.Array.Clear(pItems, 0, count);
      }
    }

    public IGraphElement this[int aX, int anY] {
      get { return pItems[aX + anY * LengthX]; }
      set { pItems[aX + anY * LengthX] = value; }      
    }

    public IGraphElement this[Point index] {
      get { return this[index.X, index.Y]; }
    }

    /// <summary>
    /// Returns a new, larger grid and leaves this one unchanged; every old cell (i, j) moves to (i
    /// + left, j + top). For example, a 2x1 grid extended by left 1 and right 1 becomes 4x1, with
    /// the old cells at 1 and 2.
    /// </summary>
    public XYArray Extend (int aLeftIncrement,
      int aTopIncrement,
      int aRightIncrement,
      int aBottomIncrement) {

      XYArray xy = new XYArray(
        aLeftIncrement + LengthX + aRightIncrement,
        aTopIncrement + LengthY + aBottomIncrement);

      for (int i = 0; i < LengthX; i++)
        for (int j = 0; j < LengthY; j++)
          xy[aLeftIncrement + i, aTopIncrement + j] = this[i, j];

      return xy;
    }
  }
  #endregion

  #region Class Quadrant
  public class Quadrant : IGraphElement {

    #region Class Constant

    protected const int SubspaceWidth  = 300;
    protected const int SubspaceHeight = 200;
    #endregion

    #region Class Variable

    protected Rectangle pBounds;
    
    protected XYArray pItems;
    #endregion


    /// <summary>
    /// Starts with no grid and empty bounds until the first Cover.
    /// </summary>
    public Quadrant () {
      // nothing to do
    }

    public bool IsEmpty {
      get { return (pItems == null); }
    }

    public Rectangle Bounds {
      get { return pBounds; }
    }

    /// <summary>
    /// Only the single cell under the point is consulted; its Cluster decides between node and
    /// edge.
    /// </summary>
    public virtual object HitTest (int aX, int anY) {

      if (this.IsEmpty)
        return null;

      // Ignore queries with coordinates outside the bounds.
      if (!this.Bounds.Contains(aX, anY))
        return null;

      // Retrieve the coordinates from the matrix.
      IGraphElement item = pItems[SubspaceIndex(aX, anY)];

      // If there is something, then delegate the Test message to it.
      if (item != null)
        return item.HitTest(aX, anY);

      return null;
    }

    #region Protected Methods

    /// <summary>
    /// Divides the point's offset from the grid's top-left corner by the cell size. For example,
    /// with bounds starting at (100, 50) the point (750, 450) gives cell (2, 2). The result may lie
    /// outside the grid, which Cover and NormalizedSubspaceIndex deal with.
    /// </summary>
    protected Point SubspaceIndex (int aX, int anY) {
      return new Point((aX - this.Bounds.Left) / SubspaceWidth, (anY - this.Bounds.Top) / SubspaceHeight);
    }

    protected Point SubspaceIndex (Point p) {
      return SubspaceIndex(p.X, p.Y);
    }

    /// <summary>
    /// Clamps the cell index into the grid, so a query rectangle reaching past the bounds scans
    /// only the border cells. For example, on a 3x2 grid an index of (7, -1) becomes (2, 0). The
    /// grid must not be empty.
    /// </summary>
    protected Point NormalizedSubspaceIndex (int aX, int anY) {
      Point index = SubspaceIndex(aX, anY);
      index.X = System.Math.Max(0, System.Math.Min(pItems.LengthX - 1, index.X));
      index.Y = System.Math.Max(0, System.Math.Min(pItems.LengthY - 1, index.Y));
      return index;
    }

    /// <summary>
    /// Grows the grid just enough for the point's cell to exist. It adds whole columns and rows on
    /// the needed side and moves the bounds' top-left corner back by the cells added to the left
    /// and above. For example, bounds at (100, 50) with a 1x1 grid and Cover(750, 50) give cell X
    /// 2, so right is 2. The grid then becomes 3x1 and the bounds span 900 wide from 100.
    /// </summary>
    protected void Cover (int aX, int anY) {

      // If this is the first insertion, then initialize to single element.
      if (this.IsEmpty) {
        // The first point becomes the top-left corner of a single cell.
        pItems = new XYArray(1, 1);
        pBounds = new Rectangle(aX, anY, SubspaceWidth, SubspaceHeight);
        return;
      }

      Point newEntry = SubspaceIndex(aX, anY);
      int left, right;
      if (newEntry.X < 0) {
        left = -newEntry.X;
        right = 0;
      }
      else if (newEntry.X >= pItems.LengthX) {
        left = 0;
        right = newEntry.X - (pItems.LengthX - 1);
      }
      else {
        left = 0;
        right = 0;
      }
      int top, bottom;
      if (newEntry.Y < 0) {
        top = -newEntry.Y;
        bottom = 0;
      }
      else if (newEntry.Y >= pItems.LengthY) {
        top = 0;
        bottom = newEntry.Y - (pItems.LengthY - 1);
      }
      else {
        top = 0;
        bottom = 0;
      }

      // Extend the array and the bounds if necessary.
      if (left + right + top + bottom > 0) {
        pItems = pItems.Extend(left, top, right, bottom);

        // The variable left is the delta relative to top left corner of the array,
        // but we need to convert this to coordinates relative to the top left corner of the
        // individual space, which we point to by "*SubspaceWidth".
        pBounds = new Rectangle(pBounds.Left - left*SubspaceWidth, pBounds.Top - top*SubspaceHeight,
          pItems.LengthX*SubspaceWidth, pItems.LengthY*SubspaceHeight);
      }
    }

    protected void Cover (Point p) {
      Cover(p.X, p.Y);
    }

    /// <summary>
    /// Covering two opposite corners is enough, because the grid grows as a rectangle of cells.
    /// </summary>
    protected void Cover (Rectangle r) {
      Cover(r.Left, r.Top);
      Cover(r.Right, r.Bottom);
    }

    /// <summary>
    /// Covering the bounds first makes sure every cell from tl to br exists before the loop indexes
    /// it. Each touched cell receives the node, and its Cluster is created with that cell's
    /// rectangle on first use. A node straddling two cells is therefore stored in both.
    /// </summary>
    protected void Insert (Node node) {
      Rectangle r = node.Bounds;
      Cover(r);
      Point tl = SubspaceIndex(r.Left, r.Top);
      Point br = SubspaceIndex(r.Right, r.Bottom);
      for (int x = tl.X; x <= br.X; x++)
        for (int y = tl.Y; y <= br.Y; y++) {
          Cluster cluster = (Cluster)pItems[x, y];
          if (cluster == null) {
            Rectangle rr = this.Bounds;
            cluster = new Cluster (new Rectangle(rr.Left + x * SubspaceWidth, this.Bounds.Top + y * SubspaceHeight,
              SubspaceWidth, SubspaceHeight));
            pItems[x, y] = cluster;
          }
          cluster.Insert(node);
        }
    }

    /// <summary>
    /// Same as the node insertion, applied to an edge's bounds.
    /// </summary>
    protected void Insert (Edge edge) {
      Rectangle r = edge.Bounds;
      Cover(r);
      Point tl = SubspaceIndex(r.Left, r.Top);
      Point br = SubspaceIndex(r.Right, r.Bottom);
      for (int x = tl.X; x <= br.X; x++)
        for (int y = tl.Y; y <= br.Y; y++) {
          Cluster cluster = (Cluster)pItems[x,y];
          if (cluster == null) {
            Rectangle rr = this.Bounds;
            cluster = new Cluster (new Rectangle(rr.Left + x*SubspaceWidth, rr.Top + y*SubspaceHeight, 
              SubspaceWidth, SubspaceHeight));
            pItems[x,y] = cluster;
          }
          cluster.Insert(edge);
        }
    }
    #endregion
  }
  #endregion

  #region Space

  public class Space : Quadrant {

    protected Graph pGraph;   

    /// <summary>
    /// Covering the whole graph bounds before any insertion places the grid origin at the graph's
    /// top-left corner. Nodes are inserted before edges.
    /// </summary>
    public Space (Graph aGraph) {

      pGraph = aGraph;
      Cover(pGraph.Bounds);
      foreach (Node n in pGraph.Nodes)
        Insert(n);
      foreach (Edge e in pGraph.Edges)
        Insert(e);
    }

    /// <summary>
    /// When the clipper holds the whole graph, the graph's own Nodes list is returned directly,
    /// without filtering or sorting.
    /// </summary>
    public INodeList SelectNodes(Rectangle clipper, bool orderingMatters) {

      // We might consider inverting the condition
      if (clipper.Contains(pGraph.Bounds))
        return pGraph.Nodes;

      if (!this.IsEmpty && clipper.IntersectsWith(this.Bounds)) {

        // Both corners are clamped, so only cells inside the grid are scanned even when the
        // clipper reaches beyond it.
        Point privateClipperA = this.NormalizedSubspaceIndex(clipper.Left, clipper.Top);
        Point privateClipperB = this.NormalizedSubspaceIndex(clipper.Right, clipper.Bottom);

        NodeCollectionLight privateResult = new NodeCollectionLight();

        // Mark is expected to be false on entry. Each node found is marked, so a node in several
        // cells is added once. The finally block clears the marks even when the loop or the sort
        // throws.
        try {
          for (int i = privateClipperA.X; i <= privateClipperB.X; i++)
            for (int j = privateClipperA.Y; j <= privateClipperB.Y; j++) {
              Cluster cluster = (Cluster)pItems[i, j];
              if (cluster != null)
                foreach (Node node in cluster.Nodes)
                  if (!node.Mark) {
                    node.Mark = true;
                    privateResult.Add(node);
                  }
            }

          if (orderingMatters)
            privateResult.Sort();
        }
        finally {
          foreach (Node node in privateResult)
            node.Mark = false;
        }

        // Result must be complete before setting any Mark to its default value.
        return privateResult;
      }
      else
        return new NodeCollectionLight();
    }

    /// <summary>
    /// Uses the same cell scan and Mark scheme for edges, but never sorts the result.
    /// </summary>
    public EdgeCollectionBase SelectEdges(Rectangle clipper, bool orderingMatters) {

      // We might consider inverting the condition
      if (clipper.Contains(pGraph.Bounds))
        return pGraph.Edges;

      if (!this.IsEmpty && clipper.IntersectsWith(this.Bounds)) {

        Point privateClipperA = this.NormalizedSubspaceIndex(clipper.Left, clipper.Top);
        Point privateClipperB = this.NormalizedSubspaceIndex(clipper.Right, clipper.Bottom);

        EdgeCollectionBase privateResult = new EdgeCollectionBase();

        try {
          for (int i = privateClipperA.X; i <= privateClipperB.X; i++)
            for (int j = privateClipperA.Y; j <= privateClipperB.Y; j++) {
              Cluster cluster = (Cluster)pItems[i, j];
              if (cluster != null)
                foreach (Edge edge in cluster.Edges)
                  if (!edge.Mark) {
                    edge.Mark = true;
                    ((ArrayList)privateResult).Add(edge);
                  }
            }
        }
        finally {
          foreach (Edge edge in privateResult)
            edge.Mark = false;
        }

        // Result must be complete before setting any Mark to its default value.
        return privateResult;
      }
      else
        return new EdgeCollectionBase();
    }
  }
  #endregion
}
