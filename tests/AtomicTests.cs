/*
 * xUnit tests for the Atom record library. A PeopleDatabase of cities and persons exercises
 * collection indexing and deletion, saving to a zip and reopening, table and CSV round trips,
 * field grouping by kind, and a graph builder that shows records as nodes and link fields as
 * edges. Each test builds its own databases; the fixture only owns a fresh temporary folder,
 * created in the constructor and removed with its contents in Dispose.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Quest.Atomic;
using Quest.Atomic.Graph2D;
using Xunit;

public class City : Atom
{
	public string Name;
}

public class Person : Atom
{
	public string Name;
	public int Age;
	public bool Active;
	public City Home;
	public City Work;
	public Person Mentor;
}

public class PeopleDatabase : Database
{
	/// <summary>
	/// Records made through New turn up in these collections, indexed by a 1-based ID.
	/// </summary>
	public AtomCollection Cities, People;

	public PeopleDatabase()
	{
		Cities = new AtomCollection(typeof(City), Binder);
		People = new AtomCollection(typeof(Person), Binder);
	}

	public City City(string name)
	{
		var city = (City)New(typeof(City));
		city.Name = name;
		return city;
	}

	public Person Person(string name, int age, City home)
	{
		var person = (Person)New(typeof(Person));
		person.Name = name;
		person.Age = age;
		person.Home = home;
		return person;
	}
}

public class PeopleGraphBuilder : GraphBuilder
{
	public PeopleGraphBuilder()
	{
		Graph = new Graph();
		AddTemplate(typeof(City), "Name", Color.LightBlue);
		// Person gets a template with no colour. "Home" is a link field, so the builder shows it
		// as '+' followed by the linked record's label, as in "Ann|+Paris".
		this[typeof(Person)] = new NodeTemplate("Name|Home");
	}
}

public class AtomicTests : IDisposable
{
	/// <summary>
	/// A GUID in the folder name keeps test instances from sharing files.
	/// </summary>
	private readonly string _folder = Path.Combine(Path.GetTempPath(), "atomic-" + Guid.NewGuid().ToString("N"));

	public AtomicTests()
	{
		Directory.CreateDirectory(_folder);
	}

	public void Dispose()
	{
		Directory.Delete(_folder, true);
	}

	[Fact]
	public void CollectionsKeepRecordsAndDeleteRenumbers()
	{
		var db = new PeopleDatabase();
		City paris = db.City("Paris"), rome = db.City("Rome");
		Person ann = db.Person("Ann", 30, paris), bob = db.Person("Bob", 40, rome), eve = db.Person("Eve", 50, rome);
		Assert.Same(bob, db.People[2]);
		// New(5) on a collection of three fills it up to ID 5. The test expects Count 5, the same
		// atom back from a second New(5), and null at index 0, since IDs start at 1.
		Atom fifth = db.People.New(5);
		Assert.Same(fifth, db.People[5]);
		Assert.Same(fifth, db.People.New(5));
		Assert.Equal(5, db.People.Count);
		Assert.Null(db.People[0]);
		// Select with only a record matches any link field holding it. With a field name or
		// FieldInfo it checks that field alone, so Paris in Work finds nobody.
		Assert.Equal(new[] { bob, eve }, db.People.Select(rome).Cast<Person>());
		Assert.Equal(new[] { ann }, db.People.Select(paris, "Home").Cast<Person>());
		Assert.Empty(db.People.Select(paris, typeof(Person).GetField("Work")));
		Assert.Equal(new[] { paris }, ann.SelectCandidates(typeof(Person).GetField("Home")).Cast<City>().Where(c => c == paris));
		Assert.Equal("Cities", db.Cities.DisplayName);

		// Deleting Paris (ID 1) renumbers Rome from 2 to 1 and clears links to Paris while links
		// to Rome stay. The deleted atom is left with ID 0.
		paris.Delete();
		Assert.Equal(1, rome.ID);
		Assert.Same(rome, db.Cities[1]);
		Assert.Null(ann.Home);
		Assert.Same(rome, bob.Home);
		Assert.Equal(0, paris.ID);

		// The same clearing holds for a Person-to-Person link, and Bob moves from ID 2 to 1.
		bob.Mentor = ann;
		ann.Delete();
		Assert.Same(bob, db.People[1]);
		Assert.Null(bob.Mentor);

		// A collection built without a Binder still renumbers on delete.
		var loose = new AtomCollection(typeof(City));
		Atom first = loose.New(), second = loose.New();
		first.Delete();
		Assert.Same(second, loose[1]);
	}

	[Fact]
	public void DatabaseSavesToZipAndReopens()
	{
		string file = Path.Combine(_folder, "people.zip");
		// Setting DataFileName on a new database loads from that file, and disposing writes back
		// to it; that is how this first block creates the zip.
		using (var db = new PeopleDatabase())
		{
			db.DataFileName = file;
			// The comma and quotes here, and the '|' below, check that such text survives the CSV
			// inside the zip.
			City paris = db.City("Paris, \"the\" city");
			Person ann = db.Person("Ann|Lee", 30, paris);
			ann.Active = true;
			ann.Work = paris;
			db.Person("Bob", 40, null);
		}
		Assert.True(System.IO.Compression.ZipFile.IsValid(file));

		string copy = Path.Combine(_folder, "copy.zip");
		using (var db = new PeopleDatabase())
		{
			db.DataFileName = file;
			Assert.Equal(2, db.People.Count);
			var ann = (Person)db.People[1];
			Assert.Equal("Ann|Lee", ann.Name);
			Assert.Equal(30, ann.Age);
			Assert.True(ann.Active);
			Assert.Same(db.Cities[1], ann.Home);
			Assert.Same(ann.Home, ann.Work);
			Assert.Equal("Paris, \"the\" city", ((City)ann.Home).Name);
			Assert.Null(((Person)db.People[2]).Home);
			// SetOutputDataFileName sends the next Save to the copy. The copy then holds both
			// cities, while the original file still has one.
			db.SetOutputDataFileName(copy);
			db.City("Rome");
			db.Save();
		}
		using (var db = new PeopleDatabase())
		{
			db.DataFileName = copy;
			Assert.Equal(2, db.Cities.Count);
			Assert.Equal(2, db.People.Count);
		}
		using (var db = new PeopleDatabase())
		{
			// An empty file name gives an empty database.
			db.DataFileName = "";
			Assert.Equal(0, db.People.Count);
		}
	}

	[Fact]
	public void CollectionRoundTripsThroughTableAndCsv()
	{
		var db = new PeopleDatabase();
		City paris = db.City("Paris");
		db.Person("Ann|Lee", 30, paris);
		db.Person("", 40, null);

		DataTable table = db.People.GetDataTable();
		// GetDataTable writes '|' in text as a line break, and LoadDataTable with "\n" turns it
		// back. The Home column holds the City ID, which resolves against the other database's
		// city 1.
		Assert.Equal("Ann\nLee", table.Rows[0]["Name"]);
		var other = new PeopleDatabase();
		other.City("Paris");
		other.People.LoadDataTable(table, "\n");
		Assert.Equal("Ann|Lee", ((Person)other.People[1]).Name);
		Assert.Same(other.Cities[1], ((Person)other.People[1]).Home);

		string prefix = Path.Combine(_folder, "data");
		db.People.Save(prefix);
		string csv = File.ReadAllText(prefix + ".Person.csv");
		// Expected CSV: columns in declaration order with ID last, booleans as False, null links
		// and empty strings as empty cells, and the value with a line break quoted.
		Assert.Equal("Name,Age,Active,Home,Work,Mentor,ID\r\n\"Ann\nLee\",30,False,1,,,1\r\n,40,False,,,,2\r\n", csv);
		other.People.Load(prefix);
		Assert.Equal(2, other.People.Count);
		Assert.Equal("Ann|Lee", ((Person)other.People[1]).Name);
		// The empty name was saved as an empty cell, which loads back as null.
		Assert.Null(((Person)other.People[2]).Name);
		Assert.Equal(40, ((Person)other.People[2]).Age);

		// This file has no byte-order mark, so Load reads it in the collection's CodePage.
		File.WriteAllText(prefix + ".Person.csv", "ID,Name\r\n1,Жанна\r\n", System.Text.Encoding.GetEncoding(1251));
		other.People.CodePage = 1251;
		other.People.Load(prefix);
		Assert.Equal("Жанна", ((Person)other.People[1]).Name);

		// Loading from a prefix with no file empties the collection, replacing the two people.
		other.People.Load(Path.Combine(_folder, "missing"));
		Assert.Equal(0, other.People.Count);
	}

	[Fact]
	public void FieldsAreGroupedByKind()
	{
		// Fields fall into Internal (ID), Editable (value fields) and Linkable (Atom-typed
		// fields), each in declaration order. A name list picks fields in the list's order,
		// case-insensitively.
		Func<AtomInfo.FieldFlags, string[]> names = flags => AtomInfo.GetFields(typeof(Person), flags).Select(f => f.Name).ToArray();
		Assert.Equal(new[] { "ID" }, names(AtomInfo.FieldFlags.Internal));
		Assert.Equal(new[] { "Name", "Age", "Active" }, names(AtomInfo.FieldFlags.Editable));
		Assert.Equal(new[] { "Home", "Work", "Mentor" }, names(AtomInfo.FieldFlags.Linkable));
		Assert.Equal(new[] { "Age", "ID" }, AtomInfo.GetFields(typeof(Person), AtomInfo.FieldFlags.All, new[] { "age", "id" }).Select(f => f.Name).ToArray());
	}

	[Fact]
	public void BuilderMakesGraphFromRecords()
	{
		var db = new PeopleDatabase();
		City paris = db.City("Paris");
		Person ann = db.Person("Ann", 30, paris);
		db.Person("Bob", 40, null);
		var builder = new PeopleGraphBuilder();
		builder.Add(db);
		Graph graph = builder.Graph;

		// Three records give three nodes. Only Ann's Home link is set, so there is one edge,
		// labelled with the field name and ending at Paris.
		Assert.Equal(3, graph.Nodes.Count);
		Assert.Equal(1, graph.Edges.Count);
		Node annNode = graph[ann];
		Assert.Equal("Ann|+Paris", annNode.Label);
		// A node ID is the type name with the record ID in brackets.
		Assert.Equal("Person(1)", annNode.ID);
		Assert.Same(graph[paris], graph.Edges[0].To);
		Assert.Equal("Home", graph.Edges[0].Label);

		ann.Name = "Anna";
		// Update returns true only when the label changed, so a second call with no record change
		// returns false.
		Assert.True(builder.Update(annNode));
		Assert.Equal("Anna|+Paris", annNode.Label);
		Assert.False(builder.Update(annNode));

		var single = new PeopleGraphBuilder();
		Assert.Equal("Paris", single.Add(paris).Label);
		// "Town" names no field and drops out of the label. An Atom of an untemplated type gives
		// null from Add.
		single[typeof(Person)] = new NodeTemplate("Name|Town|Home");
		Assert.Equal("Anna|+Paris", single.Add(ann).Label);
		Assert.Null(single.Add(new Atom()));
	}

	[Fact]
	public void GraphEditsKeepRecordsInStep()
	{
		var db = new PeopleDatabase();
		City paris = db.City("Paris"), rome = db.City("Rome");
		Person ann = db.Person("Ann", 30, paris);
		var builder = new PeopleGraphBuilder();
		builder.Add(db);
		Graph graph = builder.Graph;
		Node annNode = graph[ann], parisNode = graph[paris], romeNode = graph[rome];

		// LinkInfo lists each Person field that can hold a City. City has no such field, so Paris
		// to Rome is not linkable.
		GraphBuilder.LinkInfo info = builder.GetLinkInfo(annNode, romeNode);
		Assert.Equal(new[] { "Home", "Work" }, info.Items.Select(i => i.Label).ToArray());
		Assert.True(builder.Linkable(annNode, romeNode));
		Assert.False(builder.Linkable(parisNode, romeNode));
		Assert.True(builder.Linked(annNode, parisNode));
		Assert.False(builder.Linked(annNode, romeNode));

		// Linked with true sets every candidate field to Rome (here Home and Work), giving two
		// edges. With false it clears them and returns null.
		Assert.Equal(2, builder.Linked(annNode, romeNode, true).Count);
		Assert.Same(rome, ann.Home);
		Assert.Same(rome, ann.Work);
		Assert.Equal(2, graph.Edges.Count);
		Assert.All(graph.Edges.Cast<Quest.Graph2D.Edge>(), e => Assert.Same(romeNode, e.To));
		Assert.Null(builder.Linked(annNode, romeNode, false));
		Assert.Null(ann.Home);
		Assert.Empty(graph.Edges);

		// Update with a field and value changes the link and its edge; it returns false when the
		// value is already set.
		Assert.True(builder.Update(ann, typeof(Person).GetField("Home"), paris));
		Assert.Same(parisNode, graph.Edges[0].To);
		Assert.False(builder.Update(ann, typeof(Person).GetField("Home"), paris));

		Assert.Same(ann, graph[annNode]);
		// Nodes.Select matches text in any field, here Age 30. Contains ignores case and does not
		// look through to linked records.
		Assert.Equal(new[] { annNode }, graph.Nodes.Select("30").Cast<Node>());
		Assert.True(annNode.Contains("ANN"));
		Assert.False(annNode.Contains("Rome"));

		// Deleting a node removes its record from the collection, and the links and edges that
		// pointed to it.
		builder.Delete(parisNode);
		Assert.Null(graph[paris]);
		Assert.Equal(1, db.Cities.Count);
		Assert.Null(ann.Home);
		Assert.Empty(graph.Edges);

		Person bob = db.Person("Bob", 40, null);
		builder.Add(bob);
		Assert.True(builder.Update(bob, typeof(Person).GetField("Mentor"), ann));
		builder.Delete(annNode);
		Assert.Null(bob.Mentor);
		Assert.Empty(graph.Edges);
	}
}
