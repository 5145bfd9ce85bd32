/*
 * Builds a tree of log entries in which each section has a name and holds an ordered list of plain
 * steps and nested sections. It renders that tree as nested HTML tables, as XML, or as a flat list
 * of step texts filtered by tag. Nested sections are made through Create or AddNode on a parent,
 * which appends the child to the parent's steps and keeps a back link, so each step added through
 * Add is announced by the StepAdded event of the root. XML written by ToXML is read back by Load
 * with the same nesting, and metadata attached anywhere is gathered up the tree without
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.Reporting
{
	/// <summary>
	/// This class is a log of the major steps in a workflow process.
	/// The intention of this class is to allow ConvertToClaim to tell its callers what 
	/// financials transactions were created and how the ActivityPeriodId was determined.
	/// </summary>
	public class WorkflowLog : WorkflowLogStep
	{
		/// <summary>
		/// Back link walked by TopLevelParent; null marks the root of the tree.
		/// </summary>
		private WorkflowLog _parentWorkflowLog = null;
		/// <summary>
		/// Holds plain steps and child sections together in insertion order; rendering and
		/// collection tell child sections apart by a type check.
		/// </summary>
		private List<WorkflowLogStep> _steps = new List<WorkflowLogStep>();
		private string _sectionName = string.Empty;
		private int _tabWidth = 2;
		private readonly List<IWorkflowLogMetadata> _metadata = new List<IWorkflowLogMetadata>();

		/// <summary>
		/// The base text is empty because Text is overridden to return the section name; a null or
		/// empty name is replaced by a fixed placeholder so output still shows a label.
		/// </summary>
		private WorkflowLog(WorkflowLog parentWorkflowLog, string sectionName) :
			base(string.Empty)
		{
			if (string.IsNullOrEmpty(sectionName))
				sectionName = "Section Name Null Or Empty";
			_sectionName = sectionName;
			_parentWorkflowLog = parentWorkflowLog;
		}

		private WorkflowLog(WorkflowLog parentWorkflowLog, string sectionName, int tabWidth) :
			this(parentWorkflowLog, sectionName)
		{
			_tabWidth = tabWidth;
		}

		/// <summary>
		/// Expects the shape ToXML writes: a WorkflowLog root wrapping one Step element that
		/// carries a section attribute.
		/// </summary>
		public static WorkflowLog Load(string xml) {
			return fromXML(xml);
		}

		public static WorkflowLog Create(string sectionName, int tabWidth = 2)
		{
			return new WorkflowLog(null, sectionName, tabWidth);
		}

		/// <summary>
		/// A null parent gives a new root with the default tab width; otherwise the new section is
		/// appended to the parent's steps, so it appears at that point in the parent's output.
		/// </summary>
		public static WorkflowLog Create(string sectionName, WorkflowLog parentWorkflowLog)
		{
			if (parentWorkflowLog == null)
			{
				return Create(sectionName, 2);
			}
			return parentWorkflowLog.addWorkflowLog(parentWorkflowLog, sectionName);
		}
		/// <summary>
		/// Gets the top level parent of the current workflow log.
		/// </summary>
		public WorkflowLog TopLevelParent
		{
			// Follows parent links until a section has none; for a root this returns the log
			// itself.
			get
			{
				WorkflowLog parent = this;
				while (parent._parentWorkflowLog != null)
				{
					parent = parent._parentWorkflowLog;
				}
				return parent;
			}
		}

		public bool ContainsTag(params WorkflowLogStepTagEnum[] tags)
		{
			return Contains(tags);
		}

		/// <summary>
		/// Returns true as soon as any direct step or nested section reports a match, and nested
		/// sections answer through this same override; an empty tags array gives false because the
		/// outer loop never runs.
		/// </summary>
		internal override bool Contains(params WorkflowLogStepTagEnum[] tags)
		{
			foreach (WorkflowLogStepTagEnum logTag in tags)
			{
				foreach (WorkflowLogStep step in _steps)
				{
					if (step.Contains(tags))
					{
						return true;
					}
				}
			}
			return false;
		}


		public delegate void StepAddedDelegate(string text);


		public event StepAddedDelegate StepAdded;

		private void notifyStepAdded(string text)
		{

			// Only the root's event is raised, so a subscriber on the top-level log hears about
			// steps added in any nested section, while handlers attached to a child section are
			// not called from here.
			WorkflowLog topParent = this.TopLevelParent;
			if (topParent.StepAdded != null)
			{
				topParent.StepAdded(text);
			}
		}

		public WorkflowLog AddNode(string sectionName)
		{
			return WorkflowLog.Create(sectionName, this);
		}

		public WorkflowLogStep Add(string stepText)
		{
			WorkflowLogStep step = new WorkflowLogStep(stepText);
			_steps.Add(step);
			notifyStepAdded(stepText);
			return step;		
		}
		public WorkflowLogStep Add(string stepText, params WorkflowLogStepTagEnum[] stepTags)
		{
			WorkflowLogStep step = new WorkflowLogStep(stepText, stepTags);
			_steps.Add(step);
			notifyStepAdded(stepText);
			return step;
		}

		/// <summary>
		/// Appends without raising StepAdded; fromXMLNode uses it, so loading a log sends no
		/// notifications.
		/// </summary>
		private void add(WorkflowLogStep wfl)
		{
			_steps.Add(wfl);
		}

		private WorkflowLog addWorkflowLog(WorkflowLog parentWorkflowLog , string sectionName)
		{
			WorkflowLog nextLevel = new WorkflowLog(parentWorkflowLog, sectionName, _tabWidth);
			_steps.Add(nextLevel);
			return nextLevel;
		}

		public override string Text
		{
			get
			{
				return _sectionName;
			}
		}
		
		public string ToHTML()
		{
			StringBuilder sbHtml = new StringBuilder();
			sbHtml.Append("<html>");
			sbHtml.Append("<body>");
			sbHtml.Append(toHTML());
			sbHtml.Append("</body>");
			sbHtml.Append("</html>");
			return sbHtml.ToString();
		}

		/// <summary>
		/// Each section becomes a table framed by Starting and Ending rows with its name, and a
		/// child section renders as a nested table inside its row, so table depth matches tree
		/// depth.
		/// </summary>
		private string toHTML()
		{
			StringBuilder sbHtml = new StringBuilder();
			sbHtml.Append("<table width=100%>");
			sbHtml.Append("<tr><td>Starting:</td><td>" + Text + "</td></tr>");
			foreach (WorkflowLogStep step in _steps)
			{
				sbHtml.Append("<tr><td></td><td>"+(step is WorkflowLog childLog ? childLog.toHTML() : step.Text)+"</td></tr>");
			}
			sbHtml.Append("<tr><td>Ending:</td><td>" + Text + "</td></tr>");
			sbHtml.Append("</table>");
			return sbHtml.ToString();
		}

		/// <summary>
		/// The root element wraps one Step element for this section, which fromXML later reads back
		/// as the root's first child.
		/// </summary>
		public XmlDocument ToXMLDocument()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("WorkflowLog");
			doc.AppendChild(root);
			root.AppendChild(ToXMLNode(doc));
			return doc;
		}
		
		public string ToXML()
		{
			string result = ToXMLDocument().OuterXml;
			if (string.IsNullOrEmpty(result))
			{
				result = "<WorkflowLog><Step section=\"Null XML Found\" /></WorkflowLog>";
			}
			return result;
		}

		public List<string> ToStepList(params WorkflowLogStepTagEnum[] tags)
		{
			List<string> result = new List<string>();
			appendSteps(result, tags);
			return result;
		}

		/// <summary>
		/// Depth-first: child sections are always descended into, and only plain steps are tested
		/// against the tags, so texts come out in the order they were added across the whole tree.
		/// </summary>
		private void appendSteps(List<string> stepList, params WorkflowLogStepTagEnum[] tags)
		{
			foreach (WorkflowLogStep step in this._steps)
			{
				WorkflowLog childLog = step as WorkflowLog;
				if (childLog != null)
				{
					childLog.appendSteps(stepList, tags);
				}
				else if (step.Contains(tags))
				{
					stepList.Add(step.Text);
				}
			}

		}


		/// <summary>
		/// Only the root's first child is read; a root with no children passes null to fromXMLNode,
		/// which throws the same DeveloperException.
		/// </summary>
		private static WorkflowLog fromXML(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlElement root = doc.DocumentElement;
			if (root == null)
			{
				throw new cyviRix.Framework.Exceptions.DeveloperException("Badly Formed Workflow Xml document");
			}
			//get the outter most step
			return fromXMLNode(root.ChildNodes[0]);
		}

		/// <summary>
		/// Mirrors ToXMLNode: a child element with a section attribute is a nested section, one
		/// without is a plain step rebuilt by WorkflowLogStep.FromXMLNode. A child with no
		/// attribute collection, such as a text node, fails the load. Sections built here are
		/// attached with add, so they have no parent link and keep the default tab width.
		/// </summary>
		private static WorkflowLog fromXMLNode(XmlNode node)
		{
			if (node == null || node.Attributes == null || node.Attributes["section"] == null)
			{
				throw new cyviRix.Framework.Exceptions.DeveloperException("Badly Formed Workflow Xml document");
			}
			WorkflowLog result = WorkflowLog.Create(node.Attributes["section"].Value);
			foreach (XmlNode childNode in node.ChildNodes)
			{
				if (childNode.Attributes == null)
				{
					throw new cyviRix.Framework.Exceptions.DeveloperException("Badly Formed Workflow Xml document");
				}
				XmlAttribute sectionAttribute = childNode.Attributes["section"];
				if (sectionAttribute == null)
				{
					//this is just a step not a branch
					result.add(WorkflowLogStep.FromXMLNode(childNode));
				}
				else
				{
					WorkflowLog branch = fromXMLNode(childNode);
					result.add(branch);
				}
			}
			return result;
		}

		/// <summary>
		/// Each step writes itself through its own ToXMLNode, so child sections recurse here while
		/// plain steps use the base form.
		/// </summary>
		internal override XmlNode ToXMLNode(XmlDocument doc)
		{
			XmlElement ele = doc.CreateElement("Step");
			XmlAttribute secAttr = doc.CreateAttribute("section");
			secAttr.Value = this._sectionName;
			ele.Attributes.Append(secAttr);
			foreach (WorkflowLogStep step in _steps)
			{
				ele.AppendChild(step.ToXMLNode(doc));
			}
			return ele;
		}


		/// <summary>
		/// Returns true if the current WorkflowLog contains either a 
		/// "Financials Error" or a "Credit Card Error" tags.
		/// </summary>
		public bool ContainsErrorTag
		{
			get
			{
				return ContainsTag(WorkflowLogStepTagEnum.FinancialsError) || ContainsTag(WorkflowLogStepTagEnum.CreditCardError);
			}
		}

		/// <summary>
		/// A plain substring test on the enum names, for tag lists kept as text.
		/// </summary>
		public static bool TagsStringContainsErrors(string tags)
		{
			return (tags.Contains(WorkflowLogStepTagEnum.FinancialsError.ToString()) ||
				tags.Contains(WorkflowLogStepTagEnum.CreditCardError.ToString()));

		}

		public void AddMetadata(IWorkflowLogMetadata metadata)
		{
			// An item the list already contains, by its equality check, is ignored and logs
			// nothing; a new item also records a step, which raises StepAdded on the root.
			if (!_metadata.Contains(metadata))
			{
				_metadata.Add(metadata);
				this.Add($"Added Metadata: {metadata.ToMetadataStepText()}");
			}
		}

		/// <summary>
		/// Metadata from child sections comes first, in step order, then this section's own; items
		/// already in the result are skipped, so each appears once even when attached at several
		/// levels.
		/// </summary>
		public List<IWorkflowLogMetadata> GetMetadata()
		{
			List<IWorkflowLogMetadata> result = new List<IWorkflowLogMetadata>();
			foreach (WorkflowLogStep wfls in this._steps)
			{
				if (wfls is WorkflowLog childWfl)
				{
					foreach (IWorkflowLogMetadata md in childWfl.GetMetadata())
					{
						if (!result.Contains(md))
						{
							result.Add(md);
						}
					}
				}
			}
			foreach (IWorkflowLogMetadata md in this._metadata)
			{
				if (!result.Contains(md))
				{
					result.Add(md);
				}
			}
			return result;
		}
		
	}
}
