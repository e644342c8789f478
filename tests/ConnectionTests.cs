/*
 * Tests how the connection provider finds its connection string and command timeout, and how
 * localised substitutions are looked up. Most cases run in a fresh application domain, so each one
 * starts from its own config file and from static state that no earlier test has touched. InDomain
 * writes that config and two connection XML files into a temp folder, then creates the domain and
 * passes it the folder through SetData. It then runs a static callback and reads the callback's
 * answer back from the "result" slot. Each callback builds a pipe-separated string that the fact
 * checks with a single assertion.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Garlezo.Core.Configuration;
using Garlezo.Core.Data;
using Garlezo.Core.Database;
using Garlezo.Core.Localisation;
using Garlezo.Core.ServiceLocator;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Decrypter that only reverses the characters of its input, which undoes the reversed
    /// connection string InDomain writes for the Delphi-style manager.
    /// </summary>
    public class ReversingDecrypter : IDelphiDecrypter
    {
        public string DecryptString(string value)
        {
            var chars = value.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }

    public class ConnectionTests
    {
        /// <summary>
        /// The facts compare results against this exact text, so any edit here also changes what
        /// the connection-name facts expect.
        /// </summary>
        private const string Archive = "Data Source=127.0.0.1,18433;Initial Catalog=Archive;User ID=kx;Password=kx;Encrypt=false";

        /// <summary>
        /// Runs the action in an application domain of its own, whose config file holds the given
        /// settings, and gives back what the action left under "result".
        /// </summary>
        private static string InDomain(string settings, CrossAppDomainDelegate action)
        {
            var folder = HostFreeTests.TempFolder();
            var config = Path.Combine(folder, "test.config");
            // The settings fragment becomes the whole body of the domain's config file, so each
            // fact decides exactly which appSettings or connectionStrings the domain sees.
            File.WriteAllText(config, "<?xml version='1.0'?><configuration>" + settings + "</configuration>");
            // This file lists Archive in plain text under the name "Live".
            File.WriteAllText(Path.Combine(folder, "Garlezo.Core.Connections.xml"),
                "<Connections><Connection><Name>Live</Name><ConnectionString>" + Archive + "</ConnectionString></Connection></Connections>");
            // This file stores Archive reversed, under the title "Main". Only a decrypter that
            // reverses it again gets Archive back.
            var reversed = Archive.ToCharArray();
            Array.Reverse(reversed);
            File.WriteAllText(Path.Combine(folder, "Garlezo.Connections.xml"),
                "<Connections><Connection><Title>Main</Title><String>" + new string(reversed) + "</String></Connection></Connections>");

            // ApplicationBase is this domain's base directory so the test assemblies load in the
            // new domain, and ConfigurationFile points it at the config just written.
            var domain = AppDomain.CreateDomain("connections", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The folder has to be in the slot before DoCallBack, because the callback reads
                // it from inside the new domain.
                domain.SetData("folder", folder);
                // The actions passed here are static methods, so nothing from the test instance
                // crosses into the domain. The answer comes back only through the "result" slot.
                domain.DoCallBack(action);
                return (string)domain.GetData("result");
            }
            finally
            {
                // Unloading in finally throws away the domain's static state, including registered
                // services, even when the action throws.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Joins the provider's default connection string, its command timeout and the result of
        /// SELECT 1 with pipes. The facts expect Archive, 15 and 1.
        /// </summary>
        private static void Describe()
        {
            var provider = KxConnectionProvider.ConnectionProvider;
            var data = new KxData("x", "SELECT 1", TargetType.Static, ActionType.Scalar);
            AppDomain.CurrentDomain.SetData("result", provider.DefaultConnectionString + "|" + provider.CurrentConnection.CommandTimeout + "|" + data.ExecuteScalar());
        }

        private static void ThroughConnectionManager()
        {
            // The manager is built on the folder InDomain wrote and is registered before Describe
            // first touches the provider.
            ServiceLocator.RegisterService<ConnectionManager>(new ConnectionManager((string)AppDomain.CurrentDomain.GetData("folder")));
            Describe();
        }

        private static void ThroughDelphiConnectionManager()
        {
            // The decrypter is registered before the Delphi-style manager, which reads the
            // reversed file from the folder.
            ServiceLocator.RegisterService<IDelphiDecrypter>(new ReversingDecrypter());
            ServiceLocator.RegisterService<ConnectionManager>(new KxDelphiConnectionManager((string)AppDomain.CurrentDomain.GetData("folder")));
            Describe();
        }

        private static void WithoutSettings()
        {
            // With no usable settings, Execute is expected to return false and leave a message in
            // LastError rather than throw.
            var data = new KxData("x", "SELECT 1", TargetType.Static, ActionType.Select);
            AppDomain.CurrentDomain.SetData("result", data.Execute() + "|" + data.LastError);
        }

        [Fact]
        public void ProviderTakesTheConfigsConnectionStringsAndCommandTimeout()
        {
            // This fact runs in the test's own domain, so the values come from that domain's
            // config.
            var connection = KxConnectionProvider.ConnectionProvider.CurrentConnection;

            Assert.Contains("Initial Catalog=Garlezo;", connection.ConnectionString);
            Assert.Contains("Initial Catalog=GarlezoWeb;", connection.WebConnectionString);
            Assert.Equal(20, connection.CommandTimeout);
        }

        [Fact]
        public void ConnectionNamePicksTheConnectionOfARegisteredManager()
        {
            // The placeholder takes the connection name. Both variants carry a CommandTimeout of
            // 5, yet both expected strings show 15.
            const string named = "<appSettings><add key='ConnectionName' value='{0}' /><add key='CommandTimeout' value='5' /></appSettings>";

            // Each manager is given the name that its own file uses, Live for the plain file and
            // Main for the reversed one.
            Assert.Equal(Archive + "|15|1", InDomain(string.Format(named, "Live"), ThroughConnectionManager));
            Assert.Equal(Archive + "|15|1", InDomain(string.Format(named, "Main"), ThroughDelphiConnectionManager));
        }

        [Fact]
        public void WithoutConnectionSettingsNothingRuns()
        {
            // Two ways to lack settings: an empty entry in connectionStrings, and a ConnectionName
            // with no manager registered in the domain.
            Assert.Equal("False|No connection settings found", InDomain("<connectionStrings><add name='Garlezo' connectionString='' /></connectionStrings>", WithoutSettings));
            Assert.Equal("False|No connection settings found", InDomain("<appSettings><add key='ConnectionName' value='Live' /></appSettings>", WithoutSettings));
        }

        /// <summary>
        /// In a domain of its own: reading a request's parameters starts Mono's System.Web, which
        /// then serves the domain's settings from web.config.
        /// </summary>
        private static void Substitutions()
        {
            // Both settings are written before any lookup, so every lookup below uses
            // substitutions and may create missing ones.
            KxDbConfiguration.SetConfiguration("UseSubstitutions", "True");
            KxDbConfiguration.SetConfiguration("CreateSubstitutions", "True");
            // With the en-GB UI culture, Welcome resolves to its en-gb text. Not.Translated has no
            // row, so it comes back as its own key, and the count of its rows is expected to be 1
            // afterwards.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-GB");
            var result = KxLocalisationManager.GetSubstitution("Welcome") + "|" + KxLocalisationManager.GetSubstitution("Not.Translated") + "|" +
                Database.Count("websubstitution", "keyvalue = 'Not.Translated'");

            var failures = 0;
            // Four threads meet at the barrier so that their lookups of the same missing key start
            // together. Any exception is counted, and the expected result needs 0.
            var together = new Barrier(4);
            var requests = Enumerable.Range(0, 4).Select(i => new Thread(() =>
            {
                together.SignalAndWait();
                try { KxLocalisationManager.GetSubstitution("Asked.Together"); } catch { Interlocked.Increment(ref failures); }
            })).ToList();
            requests.ForEach(t => t.Start());
            // All threads are started before any Join, so they really overlap, and failures is
            // read only after every thread has finished.
            requests.ForEach(t => t.Join());
            result += "|" + failures;

            KxDbConfiguration.SetConfiguration("LocaliseFromQueryParamLANG", "True");
            // Once the lang parameter is honoured, a request whose query asks for fr-FR yields the
            // French Welcome even though the thread culture is still en-GB.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/?lang=fr-FR", "lang=fr-FR"), new HttpResponse(TextWriter.Null));
            AppDomain.CurrentDomain.SetData("result", result + "|" + KxLocalisationManager.GetSubstitution("Welcome"));
            // Switched off again so later lookups no longer follow the query parameter.
            KxDbConfiguration.SetConfiguration("LocaliseFromQueryParamLANG", "False");
        }

        [Fact]
        public void SubstitutionsFollowTheCultureAndTheLangParameter()
        {
            // The schema and the Welcome row are written from the test's own domain before
            // InDomain runs, so the new domain's connection finds them.
            Database.EnsureSchema();
            Database.Run("INSERT INTO websubstitution (keyvalue, [en-gb], [fr-fr]) VALUES ('Welcome', 'Welcome (GB)', 'Bienvenue')");

            // Expected parts in order: GB text, untranslated key echoed back, one created row,
            // zero thread failures, French text.
            Assert.Equal("Welcome (GB)|Not.Translated|1|0|Bienvenue",
                InDomain("<connectionStrings><add name='Garlezo' connectionString='Data Source=127.0.0.1,18433;Initial Catalog=Garlezo;User ID=kx;Password=kx;Encrypt=false' /></connectionStrings>", Substitutions));
        }
    }
}
