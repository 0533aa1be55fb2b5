extern alias evrivan;

using System;
using System.IO;
using Lanrora.DeliveryServicesClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvriVan.Tests
{
    /// <summary>
    /// Gives each test its own registry file and store, and captures what the program prints.
    /// </summary>
    public abstract class TestHost : IDisposable
    {
        private readonly TextWriter _originalOut = Console.Out;
        private readonly TextWriter _originalError = Console.Error;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string Folder = Directory.CreateTempSubdirectory("evrivan-test").FullName;
        protected readonly Provider Store;
        protected readonly GlobalState State;

        protected TestHost()
        {
            Environment.SetEnvironmentVariable("EVRIVAN_REGISTRY", Path.Combine(Folder, "registry.json"));
            Console.SetOut(Output);
            Console.SetError(Log);
            Store = Provider.Load(Path.Combine(AppContext.BaseDirectory, "store.json"));
            State = new GlobalState(Store);
        }

        /// <summary>
        /// Writes a value to the registry stand-in (the test assembly also sees the framework's
        /// Registry, hence the alias).
        /// </summary>
        protected static void SetRegistryValue(string key, string name, object value)
        {
            evrivan::Microsoft.Win32.Registry.SetValue(key, name, value);
        }

        protected static object GetRegistryValue(string key, string name)
        {
            return evrivan::Microsoft.Win32.Registry.GetValue(key, name, null);
        }

        protected Resource Resource(string name) => Store.Resources.Find(r => r.FriendlyName == name);

        public virtual void Dispose()
        {
            Console.SetOut(_originalOut);
            Console.SetError(_originalError);
            Directory.Delete(Folder, true);
        }
    }
}
