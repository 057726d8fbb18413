using System;
using System.IO;
using Xunit;

// The tests share the registry settings, the automatic-download controller and the analyser, so
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArticleRatings.Tests
{
    /// <summary>
    /// The stand-in site of stubs/CodeProjectSite, hosted in-process on a free port over a data
    /// file of the test's own, with Glob.ProxyAddress pointed at it until Dispose restores it.
    /// </summary>
    sealed class TestSite : IDisposable
    {
        readonly string _OldProxyAddress = Glob.ProxyAddress.String;
        readonly CodeProjectSite.Site _Site;

        public TestSite(string data)
        {
            DataFile = Path.GetTempFileName();
            File.WriteAllText(DataFile, data);
            _Site = new CodeProjectSite.Site(DataFile, 0);
            Glob.ProxyAddress.Set("http://127.0.0.1:" + _Site.Port + "/");
        }

        public string DataFile { get; private set; }

        public void Dispose()
        {
            Glob.ProxyAddress.Set(_OldProxyAddress);
            _Site.Dispose();
            File.Delete(DataFile);
        }
    }
}
