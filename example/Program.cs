/*
 * Builds a small staff database of teams and members and hands it to a graph builder, whose
 * templates choose each record type's label fields, colour and edge arrows. It then scatters the
 * resulting nodes at random positions and shows the graph in a docked view. A timer repeatedly
 * relaxes the layout and asks the view to repaint, then stops itself after a fixed number of
 * ticks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Quest.Atomic;
using Quest.Atomic.Graph2D;
using View = Quest.Graph2D.Gui.View;

namespace Example
{
	public class Team : Atom
	{
		public string Name;
	}

	public class Member : Atom
	{
		public string Name;
		public string Role;
		public Team Team;
		public Member Mentor;
	}

	public class Staff : Database
	{
		public Staff()
		{
			// The collections are created only to register each record type with the database's
			// Binder; the references are not kept, because records are made through New in the
			// factory methods below.
			new AtomCollection(typeof(Team), Binder);
			new AtomCollection(typeof(Member), Binder);
		}

		public Team Team(string name)
		{
			var team = (Team)New(typeof(Team));
			team.Name = name;
			return team;
		}

		public Member Member(string name, string role, Team team, Member mentor)
		{
			var member = (Member)New(typeof(Member));
			member.Name = name;
			member.Role = role;
			member.Team = team;
			member.Mentor = mentor;
			return member;
		}
	}

	public class StaffGraphBuilder : GraphBuilder
	{
		public StaffGraphBuilder()
		{
			Graph = new Graph();
			AddTemplate(typeof(Team), "Name", Color.LightSteelBlue);
			// Member labels join two fields with '|' and Member edges get a normal arrow; Team
			// nodes show only the name.
			ModifyLayout(AddTemplate(typeof(Member), "Name|Role", Color.LightYellow).EdgeLayout, ArrowStyle.Normal);
		}
	}

	/// <summary>
	/// Hosts the View: builds a graph from a few records and lets the Relaxer lay it out.
	/// </summary>
	public class MainForm : Form
	{
		private View _view = new View();
		private Timer _timer = new Timer();

		public MainForm()
		{
			Text = "Graph view";
			ClientSize = new Size(640, 480);
			_view.Dock = DockStyle.Fill;
			Controls.Add(_view);

			var staff = new Staff();
			Team core = staff.Team("Core"), web = staff.Team("Web");
			Member ann = staff.Member("Ann", "lead", core, null);
			Member bob = staff.Member("Bob", "developer", core, ann);
			staff.Member("Eve", "tester", core, bob);
			Member joe = staff.Member("Joe", "designer", web, ann);
			staff.Member("Kim", "developer", web, joe);

			var builder = new StaffGraphBuilder();
			builder.Add(staff);
			// A fixed seed gives the same starting layout on every run. Random.Next excludes its
			// upper bound, so each coordinate falls in -100..99.
			var random = new Random(1);
			foreach (Quest.Graph2D.Node node in builder.Graph.Nodes)
				node.Position = new Point(random.Next(-100, 100), random.Next(-100, 100));
			_view.Graph = builder.Graph;

			// Four seconds of layout steps, then the graph stays where it is.
			int steps = 100;
			_timer.Interval = 40;
			// Each tick runs one Relax step and then GraphChanged so the view repaints. The
			// captured steps counter stops the timer on the 100th tick, and 100 ticks at 40 ms
			// make the four seconds.
			_timer.Tick += delegate
			{
				_view.Graph.Relax();
				_view.GraphChanged();
				if (--steps == 0)
					_timer.Stop();
			};
			_timer.Start();
		}

		/// <summary>
		/// Windows Forms needs its UI thread in a single-threaded apartment.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
