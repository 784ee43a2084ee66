using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// Config and the connectors keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaTro.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Code pages 1251 and 866, which the library reads configs and tool output with, are built
        /// into .NET Framework; on .NET they need this provider.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
