using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HART_Communicator_II.Tests
{
    /// <summary>
    /// Each test gets the host's platform and an empty storage root of its own.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly string Storage;

        protected AppTest()
        {
            Storage = Path.Combine(Path.GetTempPath(), "hart-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Storage);
            Environment.SetEnvironmentVariable("HART_STORAGE", Storage);
            Host.Platform.Init();
            Acr.UserDialogs.UserDialogs.Instance.Shown.Clear();
        }

        public void Dispose()
        {
            try { Directory.Delete(Storage, true); } catch (IOException) { }
        }
    }
}
