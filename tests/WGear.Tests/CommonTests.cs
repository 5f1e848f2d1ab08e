using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Dalveren.WGear;
using Dalveren.Common;
using Xunit;

namespace WGear.Tests
{
    public class CommonTests
    {
        [Fact]
        public void VersionInfoPrintsTheProductVersion()
        {
            string version = typeof(VersionInfo.VersionInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try { new VersionInfo.VersionInfo(); }
            finally { Console.SetOut(old); }
            string line = sw.ToString().TrimEnd();
            // the prefix is a hidden string and is printed as it is
            Assert.EndsWith(version, line);
            Assert.True(line.Length > version.Length);
        }

        [Fact]
        public void MakeUpBuildsResultsThatIsOKReads()
        {
            var ok = (Dictionary<string, object>)MakeUp.MakeResult(MakeUp.RET_OK, new[] { "a" });
            Assert.Equal("OK", ok["status"]);
            Assert.Equal(new[] { "a" }, ok["data"]);
            Assert.True(MakeUp.IsOK(ok));

            var error = (Dictionary<string, object>)MakeUp.MakeResult(MakeUp.RET_ERROR);
            Assert.Equal("ERROR", error["status"]);
            Assert.False(error.ContainsKey("data"));
            Assert.False(MakeUp.IsOK(error));
        }

        [Fact]
        public void MakeUpStatusRulesAndDictionaries()
        {
            Assert.Equal("WARNNING", ((Dictionary<string, object>)MakeUp.MakeResult(3))["status"]);
            Assert.Equal("done", ((Dictionary<string, object>)MakeUp.MakeResult(0, null, "done"))["status"]);
            Assert.False(MakeUp.IsOK(null));
            Assert.False(MakeUp.IsOK(new Dictionary<string, object>()));

            var dict = (Dictionary<string, object>)MakeUp.MakeDictionary(new object[] { "k", 1, "last" });
            Assert.Equal(1, dict["k"]);
            Assert.Null(dict["last"]);
        }

        [Fact]
        public void RequestSchedulerWorkerEndsAfterDispose()
        {
            var scheduler = new RequestScheduler();
            Thread worker = null;
            scheduler.AddSession("a");
            scheduler.Enqueue("a", () => worker = Thread.CurrentThread);
            Assert.True(SpinWait.SpinUntil(() => worker != null, 10000));
            scheduler.Dispose();
            Assert.True(worker.Join(10000), "the session's worker did not end");
        }
    }
}
