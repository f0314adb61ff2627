using System;
using System.Collections.Generic;
using System.IO;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>Profiles of the tests in the store of the native MAPI stand-ins, removed afterwards.</summary>
    internal sealed class TestMapiStore : IDisposable
    {
        private readonly List<string> profiles = new List<string>();

        public static string Root => Environment.GetEnvironmentVariable("TELVOVIO_MAPI_DIR") ?? "/tmp/telvovio-mapi";

        /// <summary>A new profile with the password; its address is the profile name at example.cz.</summary>
        public string AddProfile(string password)
        {
            string profile = "p" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Directory.CreateDirectory(Path.Combine(Root, profile));
            File.WriteAllText(Path.Combine(Root, profile, "password"), password);
            File.WriteAllText(Path.Combine(Root, profile, "address"), Address(profile));
            profiles.Add(profile);
            return profile;
        }

        public static string Address(string profile) => profile + "@example.cz";

        public void Dispose()
        {
            foreach (string profile in profiles)
                Directory.Delete(Path.Combine(Root, profile), true);
        }
    }
}
