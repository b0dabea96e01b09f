/*
 * One rectangular cell of a spatial index. It keeps the nodes and edges inserted into it and
 * answers point hit tests inside its bounds, preferring nodes to edges.
 */
namespace Quest.Graph2D {

  using System.Drawing;
  using System.Collections;

  #region Class Cluster
  public class Cluster : IGraphElement
  {

    #region Class Variable
    protected Rectangle pBounds;
    protected IList    pNodes;
    protected IList    pEdges;
    #endregion
         
    public Cluster (Rectangle aBounds) {

      pBounds = aBounds;
      pNodes  = new ArrayList();
      pEdges  = new ArrayList();
    }    

    #region Properties
    public IEnumerable Nodes {
      get { return pNodes; }
    }

    public IEnumerable Edges {
      get { return pEdges; }
    }

    public Rectangle Bounds {
      get { return pBounds; }
    }
    #endregion

    #region Class Methods

    /// <summary>
    /// No bounds or duplicate check is made; the caller decides which cell an element belongs to.
    /// </summary>
    public void Insert (Node node) {
      pNodes.Add(node);
    }

    public void Insert (Edge edge) {
      pEdges.Add(edge);
    }

    public object HitTest (int aX, int anY) {

      if (!this.Bounds.Contains(aX, anY))
        return null;

      // Search for a node
      Node node = null;
      // When several nodes are hit, the one with the highest Index wins; for example, nodes with
      // Index 2 and 5 both hit gives 5. Edges are tested only when no node is hit, and the first
      // hit edge in insertion order is returned.
      foreach (Node n in pNodes)
        if (n.HitTest(aX, anY) != null) {
          if (node == null) 
            node = n;
          else if (node.Index < n.Index)
            node = n;
        }

      if (node != null)
        return (node);

      // If no node is found then search for an edge.
      foreach (Edge e in pEdges)
        if (e.HitTest(aX, anY) != null)
          return e;

      return null;
    }

    #endregion
  }
  #endregion
}
