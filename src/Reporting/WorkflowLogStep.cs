using System;
using System.Linq;
using System.Xml;

namespace cyviRix.Framework.Reporting
{
	public enum WorkflowLogStepTagEnum
	{
		FinancialsError,
		CreditCardError
	}

	/// <summary>
	/// One step of a WorkflowLog: its text and the tags that mark it.
	/// </summary>
	public class WorkflowLogStep
	{
		private readonly string _text;
		private readonly WorkflowLogStepTagEnum[] _tags;

		public WorkflowLogStep(string text) : this(text, new WorkflowLogStepTagEnum[0])
		{
		}

		public WorkflowLogStep(string text, params WorkflowLogStepTagEnum[] tags)
		{
			_text = text;
			_tags = tags ?? new WorkflowLogStepTagEnum[0];
		}

		public virtual string Text
		{
			get
			{
				return _text;
			}
		}

		/// <summary>
		/// True when this step carries any of the tags; every step matches when no tag is asked for.
		/// </summary>
		internal virtual bool Contains(params WorkflowLogStepTagEnum[] tags)
		{
			return tags == null || tags.Length == 0 || tags.Any(tag => _tags.Contains(tag));
		}

		/// <summary>
		/// A leaf step never writes a "section" attribute, which marks a branch.
		/// </summary>
		internal virtual XmlNode ToXMLNode(XmlDocument doc)
		{
			XmlElement ele = doc.CreateElement("Step");
			ele.SetAttribute("text", _text);
			ele.SetAttribute("tags", string.Join(",", _tags));
			return ele;
		}

		internal static WorkflowLogStep FromXMLNode(XmlNode node)
		{
			string tags = node.Attributes["tags"]?.Value;
			return new WorkflowLogStep(node.Attributes["text"]?.Value,
				string.IsNullOrEmpty(tags) ? new WorkflowLogStepTagEnum[0]
					: tags.Split(',').Select(tag => (WorkflowLogStepTagEnum)Enum.Parse(typeof(WorkflowLogStepTagEnum), tag)).ToArray());
		}
	}
}
