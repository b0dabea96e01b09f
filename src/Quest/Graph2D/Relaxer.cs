/*
 * Runs one step of a force-directed layout on a Graph each time Relax is called. Springs along
 * edges pull or push their end nodes toward a target gap. Neighbours of a node are pushed toward
 * even angular spacing around it, and nodes whose padded bounds overlap push each other apart.
 * Every force is added to the nodes' Momentum. Finally, each free node moves by its momentum
 * capped at forceQuantum, while selected and pinned nodes stay put and lose their momentum. Tuning
 * parameters start at their initializers and may be replaced from settings in the constructor.
 */
namespace Quest.Graph2D {
  using System;
  using System.Drawing;
  using System.Collections;

  using Quest;
  using System.Configuration;

  #region Class Relaxer

  public class Relaxer
  {
  
    #region RelaxNode

    #region Constructors
    /// <summary>
    /// Field initializers run before this body, so each value passed by ref starts at the default
    /// below and the reader can overwrite it.
    /// </summary>
    public Relaxer() {

      // Read parameters from application settings.
      ISettingsReader Settings = new ApplicationSettings("Relaxer");

      Settings.Read("dn", ref dn);
      Settings.Read("rn", ref rn);
      Settings.Read("environmentResistance", ref environmentResistance);
      Settings.Read("forceQuantum", ref forceQuantum);
      Settings.Read("edgeLength", ref edgeLength);
      Settings.Read("cf", ref cf);
      Settings.Read("cfn", ref cfn);
      Settings.Read("rotationForce", ref rotationForce);
      Settings.Read("edgeForce", ref edgeForce);

    }
    #endregion

    #region Class Variable

    /// <summary>
    /// Must be assigned before Relax is called; the constructor does not set it.
    /// </summary>
    public Graph Graph;

    #region Parameters

    // Field size.
    public int dn = 20;

    // Force attenuation coefficient.
    public float rn = 0.6f;

    // An opposing force of the external environment.
    public float environmentResistance = 1.0f;

    // Maximum displacement.
    public float forceQuantum = 8f;

    // System buoys designed length.
    public int edgeLength = 60;

    // Force coefficient of attraction.
    public float cf = 0.2f;

    // Force coefficient of attraction between nodes and their neighbors.
    public float cfn = 0.01f;

    // Star force.
    public float rotationForce = 1f;

    // Ribs strength.
    public float edgeForce = 1f;
    #endregion

    private Random generator = new Random();
    #endregion

    /// <summary>
    /// Returns an angle in respect to 0 <= x < 2 PI
    /// </summary>
    /// <param name="angle">An angle of any measure</param>
    /// <returns>An angle in respect to 0 <= x < 2 PI</returns>
    private double NormalizedAngle(double angle) {

      // For example, -PI/2 becomes 3PI/2 after one addition; each loop iteration removes one full
      // turn.
      double result = angle;

      // Reduce negative angles to positive equivalents:
      while (result < 0d)
        result += 2d * Math.PI;

      // Reduce exceeding angles to less than 2 PI:
      while (result >= 2d * Math.PI)
        result -= 2d * Math.PI;

      return result;
    }
    
    #region Struct PolarPoint

    internal struct PolarPoint {
      public double Radius;
      public double Angle;
    }

    /// <summary>
    /// For a non-zero x the angle comes from Acos, mirrored to 2PI minus that value when y is
    /// negative. For example, (3, -4) gives radius 5 and angle 2PI - 0.927 ≈ 5.356. With x zero,
    /// Asin gives PI/2 or -PI/2, the latter normalized to 3PI/2. A zero vector keeps radius and
    /// angle at 0.
    /// </summary>
    private PolarPoint Convert(Point p) {
      
      PolarPoint result = new PolarPoint();

			result.Radius = Distance(p);

      int x = p.X;
      int y = p.Y;

			if (x != 0) {
        result.Angle = Math.Acos(x / result.Radius);
        if (y < 0)
          result.Angle = 2d * Math.PI - result.Angle;
			}
			else if (y != 0) {
        result.Angle = Math.Asin(y / result.Radius);
        if (x < 0)
          result.Angle = Math.PI - result.Angle;
			}

      result.Angle = NormalizedAngle(result.Angle);

      return result;
    }

    /// <summary>
    /// The cast to int truncates toward zero, so a round trip through polar form can move a point
    /// by up to one unit per axis.
    /// </summary>
    private Point Convert(PolarPoint p) {
      return new Point((int)(p.Radius * Math.Cos(p.Angle)), (int)(p.Radius * Math.Sin(p.Angle)));
    }

    #endregion

    #region Vector functions

    private float Distance(Point a, Point b) {
      int dx = b.X - a.X;
      int dy = b.Y - a.Y;
      return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    private float Distance(Point d) {
      return (float)Math.Sqrt(d.X * d.X + d.Y * d.Y);
    }

    private float Distance(Rectangle r) {
      return Distance(new Point(r.Width, r.Height));
    }

    private Point Direction(Point a, Point b) {
      return new Point(b.X - a.X, b.Y - a.Y);
    }

    /// <summary>
    /// Measures the gap between the two outlines along the line joining the node positions.
    /// Overlapping bounds give a zero vector.
    /// </summary>
    private Point Direction(Node a, Node b) {
      return (!a.Bounds.IntersectsWith(b.Bounds)) ? Direction(a.BoundaryHit(b.Position), b.BoundaryHit(a.Position)) : new Point(0, 0);
    }

    private PointF UnitDirection(Point a, Point b) {
      return UnitDirection(Direction(a, b));
    }

    /// <summary>
    /// d must be non-zero; Repulsion guarantees this before calling.
    /// </summary>
    private PointF UnitDirection(Point d) {
      float c = (float)(1f / Distance(d));
      return new PointF(d.X * c, d.Y * c);
    }
    #endregion

    #region Rectangle functions

    /// <summary>
    /// Pads every side by fieldSize. For example, (10, 10, 40, 20) with 20 gives (-10, -10, 80,
    /// 60).
    /// </summary>
    private Rectangle FieldBounds(Rectangle root, int fieldSize) {

      // Example: For fieldSize < 0 the bounds will become smaller and overlap the node bounds,
      // the relaxer doesn't consider node-node interactions then.

      int left = root.Left - fieldSize;
      int top = root.Top - fieldSize;
      int right = root.Right + fieldSize;
      int bottom = root.Bottom + fieldSize;

      return new Rectangle(left, top, right - left, bottom - top);
    }

    private float Mass(Rectangle r) {
      return r.Width * r.Height;
    }

    private Point Center(Rectangle r) {
      return new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
    }

    /// <summary>
    /// Only the node's padded field is tested against the neighbour's plain bounds. The strength is
    /// rn times the diagonal of the overlap rectangle. The direction runs from the node's position
    /// to the overlap's center, so adding the result to the neighbour pushes it away. For example,
    /// a 6 by 8 overlap has diagonal 10, which with rn 0.6 gives strength 6.
    /// </summary>
    private PointF Repulsion(Node node, Node neighbour) {

      float x = 0f;
      float y = 0f;

      // This padding must be somewhat larger than the forceQuantum (its absolute value) for a stable force-directed layout.
      Rectangle n = FieldBounds(node.Bounds, dn);
      Rectangle o = neighbour.Bounds;

      if (n.IntersectsWith(o)) {
        o.Intersect(n);

        Point d = Direction(node.Position, Center(o));

        // Handle cases of zero sized nodes.
        while (d.X == 0 && d.Y == 0) {
          // Picks random offsets in -25..25 until the vector is non-zero.
          d.X = generator.Next(51) - 25;
          d.Y = generator.Next(51) - 25;
        }

        // When the vector lies on an axis, both parts get a random step in -2..2, repeated while
        // both are zero; one part may still end up zero.
        if (d.X == 0 || d.Y == 0) {
          do {
            d.X += generator.Next(5) - 2;
            d.Y += generator.Next(5) - 2;
          }
          while (d.X == 0 && d.Y == 0);
        }

        PointF u = UnitDirection(d);
        float strength = rn * Distance(o);
        x = u.X * strength;
        y = u.Y * strength;
      }

      return new PointF(x, y);
    }
    #endregion

    #region StarRepulse

    /// <summary>
    /// Gives the turn from a to b in the direction of increasing angle, in [0, 2PI). For example, a
    /// at 3PI/2 and b at PI/4 gives 3PI/4.
    /// </summary>
    double ClockwiseAngleDistance(PolarPoint a, PolarPoint b) {

      double measureA = a.Angle;
      double measureB = b.Angle;

      while (measureB < measureA)
        measureB += 2d * Math.PI;

      return NormalizedAngle(measureB - measureA);
    }

    /// <summary>
    /// a and b are neighbours of root that are adjacent in angle order. The ideal gap is 2PI /
    /// beamCount, and half the excess turns a forward and b back. For example, with 4 neighbours
    /// the ideal is PI/2, so a gap of PI gives a correction of PI/4 and strength rotationForce *
    /// 0.25. A gap below the ideal turns them apart. Each factor is scaled by that node's radius
    /// over the mean radius.
    /// </summary>
    private void StarRepulse(Node root, PolarNode a, PolarNode b, int beamCount) {

      // PolarPoint is a struct, so u and v are copies, and the sector entries keep their old
      // angles for the next pair.
      PolarPoint u = a.Point;
      PolarPoint v = b.Point;

      double correctAngle = 2d * Math.PI / beamCount;

      //Compare the angle to the correct angle
      double angleDifference = ClockwiseAngleDistance(u, v) - correctAngle;
      //What angle should we push the node to?
      double angleCorrection = angleDifference / 2d;
      //Push them in the opposite directrions
      v.Angle -= angleCorrection;
      u.Angle += angleCorrection;

      float strength = rotationForce * (float)Math.Abs(angleCorrection / (2d * correctAngle));

      double meanRadius = ((u.Radius + v.Radius) / 2);

      float factor1 = (float)(strength * (u.Radius / meanRadius));
      float factor2 = (float)(strength * (v.Radius / meanRadius));

      #region Apply radical forces with tangential components to node and neighbour

      // The turned polar point is the target relative to root. Adding root's position and
      // subtracting a's turns it into the offset from a to its target, which is then scaled into
      // a's momentum.
      Point o = Convert(u);
      o.X += root.Position.X - a.Node.Position.X;
      o.Y += root.Position.Y - a.Node.Position.Y;

      a.Node.Momentum.X += factor1 * o.X;
      a.Node.Momentum.Y += factor1 * o.Y;

      Point p = Convert(v);

      p.X += root.Position.X - b.Node.Position.X;
      p.Y += root.Position.Y - b.Node.Position.Y;

      b.Node.Momentum.X += factor2 * p.X;
      b.Node.Momentum.Y += factor2 * p.Y;
      #endregion

    }
    #endregion
        
    #region Energy limiter

    public PointF ForceLimit(float dx, float dy, float limit) {

      // Compares squared lengths, so a square root is only taken when the vector must be
      // shortened.
      double d = dx * dx + dy * dy;

      if (d > limit * limit) {
        // Keeps the direction and scales the length down to limit. For example, (6, 8) with limit
        // 8 has length 10, so q is 0.8 and the result is (4.8, 6.4).
        double q = limit / Math.Sqrt(d);
        return new PointF((float)(dx * q), (float)(dy * q));
      }
      else
        return new PointF(dx, dy);
    }
    #endregion

    #region Relax
    
    #region Comparer

    private class PolarNodeComparer : IComparer {
      #region IComparer Members

      /// <summary>
      /// Orders by ascending angle, which puts neighbours in turning order around the node.
      /// </summary>
      public int Compare(object x, object y) {

        double d2 = ((PolarNode)x).Point.Angle - ((PolarNode)y).Point.Angle;

        if (d2 > 0d)
          return +1;
        else if (d2 < 0d)
          return -1;
        else
          return 0;
      }

      #endregion
    }
    #endregion

    #region Struct PolarNode

    private struct PolarNode {
      public PolarPoint Point;
      public Node Node;
    }
    #endregion
    
    public void Relax() {

      #region Calculate momentum to each node

      // For each edge:
      foreach (Edge edge in this.Graph.Edges) {

        Node start = edge.From;
        Node end = edge.To;

        // Edges missing either end are skipped.
        if (start == null || end == null)
          continue;

        #region Compute the direction and distance between both ends of the edge

        double x = end.Position.X - start.Position.X;
        double y = end.Position.Y - start.Position.Y;
        // When the bounds overlap or the outlines meet at a single point, x and y stay the
        // center-to-center vector. The tiny length then makes the force huge and positive, pushing
        // the ends apart.
        double length = 0.0001;

        if (!start.Bounds.IntersectsWith(end.Bounds)) {
          // Clip the edge with the node bounds
          Point head = end.BoundaryHit(start.Position);
          Point tail = start.BoundaryHit(end.Position);

          if (!head.Equals(tail)) {
            x = head.X - tail.X;
            y = head.Y - tail.Y;
            length = Math.Sqrt(x * x + y * y);
          }
        }
        #endregion

        #region Compute force proportional to distance and to the optimum length

        // Multiplied by x and y below, this gives a push of edgeForce times the gap's difference
        // from edgeLength. For example, a gap of 100 along X with edgeLength 60 gives force -0.4
        // and forceX -40. That pulls the end back by 40 and the start forward by 40.
        double force = edgeForce * ((edgeLength - length) / length);

        // Selected or pinned ends do not move in the final step, so the multiplied force acts only
        // on the other end.
        if (start.Selected || end.Selected)
          force *= 150d;
        else if (start.Pin || end.Pin)
          force *= 40d;

        #endregion

        #region Distribute force to the momentum of objects at both ends of the edge
        float forceX = (float)(force * x);
        float forceY = (float)(force * y);

        end.Momentum.X += forceX;
        end.Momentum.Y += forceY;

        start.Momentum.X -= forceX;
        start.Momentum.Y -= forceY;
        #endregion
      }
      #endregion

      #region StarRepulse

      // For Each Node
      foreach (Node node in this.Graph.Nodes) {

        INodeList neighbourhood = Graph.NeighboursOf(node);

        // Fewer than two neighbours leave no angle to balance. Neighbours at the node's own
        // position are dropped below because they have no angle.
        if (neighbourhood.Count > 1) {

          #region Sort The Neighbors
          ArrayList sector = new ArrayList();

          foreach (Node neighbour in neighbourhood)
            if (Distance(node.Position, neighbour.Position) > 0) {

              PolarNode entry;
              entry.Point = Convert(Direction(node.Position, neighbour.Position));
              entry.Node = neighbour;
              sector.Add(entry);
            }

          if (sector.Count > 1) {
            sector.Sort(0, sector.Count, new PolarNodeComparer());
            for (int i = 1; i < sector.Count; i++)
              StarRepulse(node, (PolarNode)sector[i - 1], (PolarNode)sector[i], sector.Count);

            // With three or more neighbours, the last and first are also paired to close the
            // circle; with exactly two, only one pair is used.
            if (sector.Count > 2)
              StarRepulse(node, (PolarNode)sector[sector.Count - 1], (PolarNode)sector[0], sector.Count);
          }
          #endregion
        }
      }
      #endregion

      #region Compute repulsion among nodes that are close together

      // For each node in the graph:
      foreach (Node node in this.Graph.Nodes) {

        #region Accrue repulsion from neighbors

        // Each returned neighbour receives the node's push and the node receives the neighbour's
        // push, each computed from the pushing node's padded field.
        foreach (Node neighbour in this.Graph.SelectNodes(FieldBounds(node.Bounds, this.dn), false))
          if (node != neighbour) {

            PointF strength = Repulsion(node, neighbour);
              neighbour.Momentum.X += strength.X;
              neighbour.Momentum.Y += strength.Y;
            strength= Repulsion(neighbour, node);
              node.Momentum.X += strength.X;
              node.Momentum.Y += strength.Y;
          }
        #endregion

      }
      #endregion

      #region And continually dissipate energy and move nodes with new force

      // For each node in the graph:
      foreach (Node node in this.Graph.Nodes)
        if (!node.Selected && !node.Pin) {

          // Limit shot of nodes
          PointF u = ForceLimit(node.Momentum.X, node.Momentum.Y, this.forceQuantum);
          
          // Position is integer, so the capped step is truncated and movements below one unit are
          // lost.
          node.Position.X = (int)(node.Position.X + u.X);
          node.Position.Y = (int)(node.Position.Y + u.Y);

          // With the default resistance of 1.0 the momentum is cleared every step, so forces do
          // not carry into the next call; 0.5 would keep half.
          node.Momentum.X *= (1f - this.environmentResistance);
          node.Momentum.Y *= (1f - this.environmentResistance);
        }
        else {
          // Selected and pinned nodes stay in place and start the next step with no momentum.
          node.Momentum.X = 0f;
          node.Momentum.Y = 0f;
        }
      #endregion
     
    }
    #endregion
  }
  #endregion

  #endregion
}
