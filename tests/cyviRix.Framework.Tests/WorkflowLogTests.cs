/*
 * Tests WorkflowLog, a tree of text steps and nested named sections. The tests cover the flattened
 * step order, tag filtering, XML save and load, metadata de-duplication, StepAdded reaching the
 * root, and HTML rendering.
 */
using System.Collections.Generic;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Reporting;
using Xunit;

namespace cyviRix.Framework.Tests
{
    public class WorkflowLogTests
    {
        /// <summary>
        /// Equality by Name lets the log recognise metadata it has already recorded; the step text
        /// is the Name itself.
        /// </summary>
        private class Metadata : IWorkflowLogMetadata
        {
            public string Name;
            public override bool Equals(object obj) => obj is Metadata other && other.Name == Name;
            public override int GetHashCode() => Name.GetHashCode();
            public string ToMetadataStepText() => Name;
        }

        /// <summary>
        /// Builds the tree Convert → "first", Financials → ("card declined" tagged CreditCardError,
        /// Deep → "posted"), "last". Each call builds a new tree, so the two logs in the round-trip
        /// test are independent.
        /// </summary>
        private static WorkflowLog BuildLog()
        {
            var log = WorkflowLog.Create("Convert");
            log.Add("first");
            var child = log.AddNode("Financials");
            child.Add("card declined", WorkflowLogStepTagEnum.CreditCardError);
            child.AddNode("Deep").Add("posted");
            log.Add("last");
            return log;
        }

        [Fact]
        public void RecordsStepsAndSavesAndLoadsSectionsStepsAndTags()
        {
            var loaded = WorkflowLog.Load(BuildLog().ToXML());
            Assert.Equal("Convert", loaded.Text);
            // ToStepList flattens depth-first in insertion order, and the tag overload keeps only
            // steps carrying that tag.
            Assert.Equal(new List<string> { "first", "card declined", "posted", "last" }, loaded.ToStepList());
            Assert.Equal(new List<string> { "card declined" }, loaded.ToStepList(WorkflowLogStepTagEnum.CreditCardError));
            Assert.True(loaded.ContainsErrorTag);
            Assert.False(loaded.ContainsTag(WorkflowLogStepTagEnum.FinancialsError));
            Assert.Equal(BuildLog().ToXML(), loaded.ToXML());
        }

        [Fact]
        public void LoadRejectsBadlyFormedXml()
        {
            // A Step element directly under the root is not accepted, so loading throws
            // DeveloperException.
            Assert.Throws<DeveloperException>(() => WorkflowLog.Load("<WorkflowLog><Step text=\"x\" /></WorkflowLog>"));
        }

        [Fact]
        public void MetadataIsRecordedOnceAndChildMetadataComesFirst()
        {
            var log = WorkflowLog.Create("Root");
            log.AddMetadata(new Metadata { Name = "claim 1" });
            log.AddMetadata(new Metadata { Name = "claim 1" });
            var child = log.AddNode("Child");
            child.AddMetadata(new Metadata { Name = "claim 2" });
            child.AddMetadata(new Metadata { Name = "claim 1" });
            // The repeated "claim 1" on the root records no step, but the child still records its
            // own "claim 1".
            Assert.Equal(new List<string> { "Added Metadata: claim 1", "Added Metadata: claim 2", "Added Metadata: claim 1" }, log.ToStepList());
            var names = log.GetMetadata().ConvertAll(m => m.ToMetadataStepText());
            // Four metadata were added across the two nodes, but the list has two entries, with
            // the child's listed first.
            Assert.Equal(new List<string> { "claim 2", "claim 1" }, names);
        }

        [Fact]
        public void StepAddedIsRaisedOnTheRootForADeepStep()
        {
            var log = WorkflowLog.Create("Root");
            var seen = new List<string>();
            log.StepAdded += seen.Add;
            // The handler is attached only to the root, yet it sees a step added two levels down.
            log.AddNode("A").AddNode("B").Add("deep", WorkflowLogStepTagEnum.FinancialsError);
            Assert.Equal(new List<string> { "deep" }, seen);
        }

        [Fact]
        public void ToHtmlShowsPlainStepsAndSectionNames()
        {
            // Each section renders as a nested table framed by Starting and Ending rows. The last
            // assertion checks there is exactly one html wrapper for the whole tree.
            var html = BuildLog().ToHTML();
            Assert.StartsWith("<html><body><table width=100%><tr><td>Starting:</td><td>Convert</td></tr><tr><td></td><td>first</td></tr>", html);
            Assert.Contains("<tr><td></td><td><table width=100%><tr><td>Starting:</td><td>Financials</td></tr>", html);
            Assert.EndsWith("<tr><td>Ending:</td><td>Convert</td></tr></table></body></html>", html);
            Assert.Equal(1, html.Split(new[] { "<html>" }, System.StringSplitOptions.None).Length - 1);
        }
    }
}
