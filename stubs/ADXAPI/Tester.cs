// Stand-in for the ADXAPI engine library (see README.md): it reads an ADX project's unit tests
// and shared cases and runs them on the stand-in's ADXEngine, with only the members that
// ADXShell calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ADXAPI
{
	public interface ITestResult
	{
		bool WasRun { get; }
		bool Success { get; }
		double Duration { get; }
		int AssertCount { get; }
		string ErrorMessage { get; }
	}

	public interface ITest
	{
		string Id { get; }
		string Description { get; }
		ITestResult Run();
	}

	public interface ITester
	{
		bool TestAgainstFake { get; set; }
		bool Load(string file);
		Exception LastException { get; }
		IEnumerable<ITest> Tests { get; }
	}

	/// <summary>
	/// The shared cases of Tests/Cases, by the id of their `cases` element.
	/// </summary>
	public static class CasesManager
	{
		internal static readonly Dictionary<string, List<XmlElement>> Cases = new Dictionary<string, List<XmlElement>>();

		public static void LoadDefaultInstance(string dir)
		{
			Cases.Clear();
			foreach (var file in Directory.GetFiles(dir, "*.xml"))
			{
				var doc = new XmlDocument();
				doc.Load(file);
				foreach (var cases in ADXMeta.Elements(doc, "cases"))
				{
					Cases[cases.GetAttribute("id")] = ADXMeta.Elements(cases, "case").ToList();
				}
			}
		}
	}

	public class Tester : ITester
	{
		private readonly IADXMeta _meta;
		private readonly List<ITest> _tests = new List<ITest>();

		public Tester(IADXMeta meta)
		{
			_meta = meta;
		}

		public bool TestAgainstFake { get; set; }

		public Exception LastException { get; private set; }

		public IEnumerable<ITest> Tests
		{
			get { return _tests; }
		}

		public static string ErrorTypeToString(ErrorType type)
		{
			var name = type.ToString();
			return char.ToLowerInvariant(name[0]) + name.Substring(1);
		}

		/// <summary>
		/// Reads a units file, or with an empty name makes one test per output and fixture that
		/// asserts the output renders.
		/// </summary>
		public bool Load(string file)
		{
			_tests.Clear();
			if (file == "")
			{
				var engine = new ADXEngine(_meta);
				engine.LoadADX();
				var fixturesDir = Path.Combine(_meta.ProjectPath, "Tests", "fixtures");
				var fixtures = Directory.Exists(fixturesDir) ? Directory.GetFiles(fixturesDir, "*.xml").Select(Path.GetFileName).ToArray() : new string[0];
				var assert = new XmlDocument().CreateElement("assert");
				assert.SetAttribute("error", "none");
				foreach (var output in engine.OutputIds)
				{
					foreach (var fixture in fixtures.DefaultIfEmpty(""))
					{
						_tests.Add(new UnitTest(this, output + (fixture == "" ? "" : " with " + fixture), "", output, fixture, false, new List<XmlElement> { assert }));
					}
				}
				return true;
			}

			try
			{
				var doc = new XmlDocument();
				doc.Load(file);
				var units = doc.DocumentElement;
				if (units.LocalName != "units")
				{
					throw new Exception("the root element `" + units.LocalName + "` is not `units`");
				}
				foreach (var test in ADXMeta.Elements(units, "test"))
				{
					var id = test.GetAttribute("id");
					var description = test.GetAttribute("description");
					var output = test.GetAttribute("output");
					var fixture = test.HasAttribute("fixture") ? test.GetAttribute("fixture") : units.GetAttribute("fixture");
					var ignore = test.GetAttribute("ignore") == "true";
					var items = test.ChildNodes.OfType<XmlElement>().ToList();
					if (!test.HasAttribute("cases"))
					{
						_tests.Add(new UnitTest(this, id, description, output, fixture, ignore, items));
						continue;
					}
					foreach (var casesId in test.GetAttribute("cases").Split(',').Select(casesId => casesId.Trim()))
					{
						List<XmlElement> cases;
						if (!CasesManager.Cases.TryGetValue(casesId, out cases))
						{
							throw new Exception("the cases `" + casesId + "` are not loaded");
						}
						foreach (var testCase in cases)
						{
							_tests.Add(new UnitTest(this, id, testCase.GetAttribute("description") + " - " + description, output, fixture, ignore,
								items.Concat(testCase.ChildNodes.OfType<XmlElement>()).ToList()));
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				LastException = new Exception("Cannot load the test file `" + file + "`: " + ex.Message, ex);
				return false;
			}
		}

		private class TestResult : ITestResult
		{
			public bool WasRun { get; set; }

			public bool Success { get; set; }

			public double Duration { get; set; }

			public int AssertCount { get; set; }

			public string ErrorMessage { get; set; }
		}

		private class UnitTest : ITest
		{
			private readonly Tester _tester;
			private readonly string _output;
			private readonly string _fixture;
			private readonly bool _ignore;
			private readonly List<XmlElement> _items;

			public UnitTest(Tester tester, string id, string description, string output, string fixture, bool ignore, List<XmlElement> items)
			{
				_tester = tester;
				Id = id;
				Description = description;
				_output = output;
				_fixture = fixture;
				_ignore = ignore;
				_items = items;
			}

			public string Id { get; private set; }

			public string Description { get; private set; }

			private IEnumerable<XmlElement> Items(string name)
			{
				return _items.Where(item => item.LocalName == name);
			}

			public ITestResult Run()
			{
				var result = new TestResult();
				var fakes = Items("fake").ToList();
				if (_ignore || (_tester.TestAgainstFake && fakes.Count == 0))
				{
					return result;
				}

				var stopWatch = Stopwatch.StartNew();
				result.WasRun = true;
				var render = _tester.TestAgainstFake ? Fake(fakes) : Render(result);
				if (render != null)
				{
					foreach (var assert in Items("assert"))
					{
						result.AssertCount++;
						var failure = Check(assert, render);
						if (failure != null && result.ErrorMessage == null)
						{
							result.ErrorMessage = "Test `" + Id + "`: " + failure;
						}
					}
				}
				result.Success = result.ErrorMessage == null;
				result.Duration = stopWatch.Elapsed.TotalMilliseconds;
				return result;
			}

			private RenderResult Render(TestResult result)
			{
				var engine = new ADXEngine(_tester._meta);
				engine.LoadADX();
				if (_fixture != "" && !engine.LoadFixture(_fixture))
				{
					result.ErrorMessage = "Test `" + Id + "`: " + engine.LastException.Message;
					return null;
				}
				foreach (var property in Items("property"))
				{
					engine.SetProperty(property.GetAttribute("id"), property.InnerText);
				}
				return _output == "" ? engine.RenderInterviewPage() : engine.Render(_output);
			}

			private RenderResult Fake(List<XmlElement> fakes)
			{
				Func<string, string> section = name => string.Concat(fakes.Where(fake => fake.GetAttribute("section") == name).Select(fake => fake.InnerText));
				var render = new RenderResult { OutputId = _output, Header = section("head"), Placeholder = section("placeholder"), Footer = section("foot") };
				render.Html = fakes.Any(fake => fake.GetAttribute("section") == "page") ? section("page") : render.Header + render.Placeholder + render.Footer;
				foreach (var fake in fakes.Where(fake => fake.HasAttribute("error")))
				{
					render.Errors.Add(new RenderError((ErrorType)Enum.Parse(typeof(ErrorType), fake.GetAttribute("error"), true), "Fake error `" + fake.GetAttribute("error") + "`"));
				}
				return render;
			}

			/// <summary>The failure of one assert, or null when it holds.</summary>
			private static string Check(XmlElement assert, RenderResult render)
			{
				if (assert.HasAttribute("error"))
				{
					var error = assert.GetAttribute("error");
					var found = render.IsRendered ? "none" : string.Join(", ", render.Errors.Select(e => ErrorTypeToString(e.Type)));
					var holds = error == "none" ? render.IsRendered : render.Errors.Any(e => ErrorTypeToString(e.Type) == error);
					return holds ? null : "expected the error `" + error + "` but found `" + found + "` (" + render.ErrorMessage + ")";
				}
				if (assert.HasAttribute("output"))
				{
					return render.OutputId == assert.GetAttribute("output") ? null : "expected the output `" + assert.GetAttribute("output") + "` but was `" + render.OutputId + "`";
				}

				var name = assert.GetAttribute("section");
				var text = (name == "head" ? render.Header : name == "foot" ? render.Footer : name == "page" ? render.Html : render.Placeholder) ?? "";
				string expected = null;
				if (assert.HasAttribute("contains") && !text.Contains(assert.GetAttribute("contains")))
				{
					expected = "to contain `" + assert.GetAttribute("contains") + "`";
				}
				else if (assert.HasAttribute("notContains") && text.Contains(assert.GetAttribute("notContains")))
				{
					expected = "not to contain `" + assert.GetAttribute("notContains") + "`";
				}
				else if (assert.HasAttribute("equals") && text != assert.GetAttribute("equals"))
				{
					expected = "to equal `" + assert.GetAttribute("equals") + "`";
				}
				else if (assert.HasAttribute("matches") && !Regex.IsMatch(text, assert.GetAttribute("matches")))
				{
					expected = "to match `" + assert.GetAttribute("matches") + "`";
				}
				else if (assert.HasAttribute("empty") && (text == "") != (assert.GetAttribute("empty") == "true"))
				{
					expected = assert.GetAttribute("empty") == "true" ? "to be empty" : "not to be empty";
				}
				return expected == null ? null : "the section `" + name + "` was expected " + expected + " but was `" + text + "`";
			}
		}
	}
}
