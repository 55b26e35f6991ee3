// Stand-in for the ADXAPI engine library (see README.md): it renders an output by plain
// substitution of a few tags, not by a script language, and holds only the members that
// ADXShell calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ADXAPI
{
	public enum ErrorType
	{
		NoOutput,
		MissingFile,
		MissingProperty
	}

	public class RenderError
	{
		public RenderError(ErrorType type, string message)
		{
			Type = type;
			Message = message;
		}

		public ErrorType Type { get; private set; }

		public string Message { get; private set; }
	}

	public class RenderResult
	{
		public RenderResult()
		{
			Errors = new List<RenderError>();
		}

		public string OutputId { get; set; }

		public string Header { get; set; }

		public string Placeholder { get; set; }

		public string Footer { get; set; }

		public string Html { get; set; }

		public List<RenderError> Errors { get; private set; }

		public bool IsRendered
		{
			get { return Errors.Count == 0; }
		}

		public string ErrorMessage
		{
			get { return IsRendered ? "" : Errors[0].Message; }
		}
	}

	public interface IADXEngine
	{
		void LoadADX();
		bool LoadFixture(string name);
		void SetProperty(string name, string value);
		void ClearProperties();
		void SetTheme(string name, string value);
		void ClearThemes();
		RenderResult Render(string outputId);
		RenderResult RenderInterviewPage();
		bool UpdateInterviewBrowser(XmlNode browser);
		bool UpdateInterview(IDictionary<string, string> inputs);
		Exception LastException { get; }
	}

	public class ADXEngine : IADXEngine
	{
		public enum Mode
		{
			Default,
			Interview
		}

		private static readonly Regex TagRegex = new Regex(
			@"\{%=\s*(?:Current(?:ADC|ADP)\.PropValue\(""(?<property>[^""]*)""\)|Theme\.Get\(""(?<theme>[^""]*)""\)" +
			@"|Browser\.Support\(""(?<support>[^""]*)""\)|(?<question>CurrentQuestion\.Shortcut))\s*%\}");

		private readonly IADXMeta _meta;
		private readonly Mode _mode;
		private List<XmlElement> _outputs;
		private string _defaultOutput;
		private readonly Dictionary<string, string> _defaults = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _themes = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _inputs = new Dictionary<string, string>();
		private Dictionary<string, bool> _support = new Dictionary<string, bool>();
		private XmlElement _survey;
		private List<XmlElement> _questions = new List<XmlElement>();
		private int _currentQuestion;

		public ADXEngine(IADXMeta meta, Mode mode = Mode.Default)
		{
			_meta = meta;
			_mode = mode;
		}

		public Exception LastException { get; private set; }

		internal IEnumerable<string> OutputIds
		{
			get { return _outputs.Select(output => output.GetAttribute("id")); }
		}

		public void LoadADX()
		{
			var config = new XmlDocument();
			config.Load(Path.Combine(_meta.ProjectPath, "config.xml"));
			_outputs = ADXMeta.Elements(config, "output").ToList();
			var outputs = ADXMeta.Elements(config, "outputs").FirstOrDefault();
			_defaultOutput = outputs != null && outputs.HasAttribute("defaultOutput")
				? outputs.GetAttribute("defaultOutput")
				: OutputIds.FirstOrDefault();
			_defaults.Clear();
			foreach (var property in ADXMeta.Elements(config, "properties").SelectMany(properties => ADXMeta.Elements(properties, "property")))
			{
				var value = ADXMeta.Elements(property, "value").FirstOrDefault();
				_defaults[property.GetAttribute("id")] = value == null ? "" : value.InnerText;
			}
		}

		public bool LoadFixture(string name)
		{
			var arrange = FixtureHelper.GetArrangeNode(_meta, name, false);
			if (arrange == null)
			{
				LastException = new Exception("Cannot load the fixture `" + name + "`");
				return false;
			}
			_survey = ADXMeta.Elements(arrange, "Survey").FirstOrDefault();
			_questions = _survey == null ? new List<XmlElement>() : ADXMeta.Elements(_survey, "Question").ToList();
			_currentQuestion = _survey == null ? 0 : Math.Max(0, _questions.FindIndex(question => question.GetAttribute("Shortcut") == _survey.GetAttribute("CurrentQuestion")));
			_support.Clear();
			var browser = ADXMeta.Elements(arrange, "browser").FirstOrDefault();
			return browser == null || UpdateInterviewBrowser(browser);
		}

		public void SetProperty(string name, string value)
		{
			_properties[name] = value;
		}

		public void ClearProperties()
		{
			_properties.Clear();
		}

		public void SetTheme(string name, string value)
		{
			_themes[name] = value;
		}

		public void ClearThemes()
		{
			_themes.Clear();
		}

		public bool UpdateInterviewBrowser(XmlNode browser)
		{
			_support = ADXMeta.Elements(browser, "support").ToDictionary(support => support.GetAttribute("name"), support => support.GetAttribute("value") == "true");
			return true;
		}

		/// <summary>
		/// Keeps the inputs and, when there is at least one, moves to the next question of the
		/// survey (staying on the last one).
		/// </summary>
		public bool UpdateInterview(IDictionary<string, string> inputs)
		{
			if (_mode != Mode.Interview || _survey == null)
			{
				LastException = new Exception("The interview cannot be updated: it needs the interview mode and a fixture with a `Survey`");
				return false;
			}
			foreach (var input in inputs)
			{
				_inputs[input.Key] = input.Value;
			}
			if (inputs.Count > 0 && _currentQuestion < _questions.Count - 1)
			{
				_currentQuestion++;
			}
			return true;
		}

		public RenderResult RenderInterviewPage()
		{
			if (_outputs == null)
			{
				LoadADX();
			}
			return Render(_defaultOutput);
		}

		public RenderResult Render(string outputId)
		{
			if (_outputs == null)
			{
				LoadADX();
			}
			var result = new RenderResult { OutputId = outputId };
			var output = _outputs.FirstOrDefault(element => element.GetAttribute("id") == outputId);
			if (output == null)
			{
				result.Errors.Add(new RenderError(ErrorType.NoOutput, "The output `" + outputId + "` does not exist"));
				return result;
			}

			var page = new StringBuilder();
			var head = new StringBuilder();
			var placeholder = new StringBuilder();
			var foot = new StringBuilder();
			foreach (var content in ADXMeta.Elements(output, "content"))
			{
				var mode = content.GetAttribute("mode");
				var file = Path.Combine(_meta.ProjectPath, "resources", mode, content.GetAttribute("fileName"));
				if (!File.Exists(file))
				{
					result.Errors.Add(new RenderError(ErrorType.MissingFile, "The file `" + file + "` of the output `" + outputId + "` does not exist"));
					continue;
				}
				var text = File.ReadAllText(file);
				if (mode == "dynamic")
				{
					text = TagRegex.Replace(text, match => Evaluate(match, result));
				}
				page.Append(text);
				var position = content.GetAttribute("position");
				(position == "head" ? head : position == "foot" ? foot : placeholder).Append(text);
			}

			if (_meta.ProjectType == ProjectType.ADC)
			{
				result.Header = head.ToString();
				result.Placeholder = placeholder.ToString();
				result.Footer = foot.ToString();
				result.Html = result.Header + result.Placeholder + result.Footer;
			}
			else
			{
				result.Html = page.ToString();
			}
			return result;
		}

		private string Evaluate(Match match, RenderResult result)
		{
			string value;
			if (match.Groups["property"].Success)
			{
				var id = match.Groups["property"].Value;
				if (_properties.TryGetValue(id, out value) || _defaults.TryGetValue(id, out value))
				{
					return value;
				}
				result.Errors.Add(new RenderError(ErrorType.MissingProperty, "The property `" + id + "` does not exist in the output `" + result.OutputId + "`"));
				return "";
			}
			if (match.Groups["theme"].Success)
			{
				return _themes.TryGetValue(match.Groups["theme"].Value, out value) ? value : "";
			}
			if (match.Groups["support"].Success)
			{
				bool supported;
				return _support.TryGetValue(match.Groups["support"].Value, out supported) && supported ? "true" : "false";
			}
			return _questions.Count == 0 ? "" : _questions[_currentQuestion].GetAttribute("Shortcut");
		}
	}
}
