/*
 * Covers library pieces that run without the database or directory server: XML serialization, two
 * connection-file readers, the machine fingerprint and the brute-force blocker. Tests that read
 * files first write them into a new folder from TempFolder, so no test sees another test's files.
 * The decrypter test registers a process-wide service and clears it again afterwards.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Garlezo.Core.Database;
using Garlezo.Core.Security;
using Garlezo.Core.Serialization;
using Garlezo.Core.ServiceLocator;
using KxLicensing.Client;
using Xunit;

namespace Enterprise.Tests
{
    public class Booking
    {
        public int Nights { get; set; }
        public string Guest { get; set; }
        public DateTime Arrival { get; set; }
    }

    public class HostFreeTests
    {
        /// <summary>
        /// Each call makes a new folder named by a GUID in "N" form, which is 32 hex digits without
        /// dashes. LicensingTests use it too, and the folders are left in place.
        /// </summary>
        internal static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SerializationRoundTripsAnObjectThroughXml()
        {
            var serializer = new KxSerialization<Booking>();
            // The guest name holds <, & and >, which must be escaped in the XML and restored when
            // the object is read back.
            var xml = serializer.GetXmlFromObject(new Booking { Nights = 3, Guest = "Ann <&>", Arrival = new DateTime(2026, 5, 1) });

            Assert.Equal("Booking", xml.DocumentElement.Name);
            var back = serializer.GetObjectFromXml(xml);
            Assert.Equal(3, back.Nights);
            Assert.Equal("Ann <&>", back.Guest);
            Assert.Equal(new DateTime(2026, 5, 1), back.Arrival);
            Assert.Null(serializer.GetXmlFromObject(null));
        }

        [Fact]
        public void DelphiConnectionManagerDecryptsThroughTheRegisteredDecrypter()
        {
            var folder = TempFolder();
            // Element names vary in case (title and Title, STRING and String), yet both
            // connections are expected, so the manager has to accept either spelling. Only Main
            // has a Default element.
            File.WriteAllText(Path.Combine(folder, "Garlezo.Connections.xml"),
                "<Settings><Connections>" +
                "<Connection><title>Main</title><STRING>1=sseccA;bd=revreS</STRING><Default>true</Default></Connection>" +
                "<Connection><Title>Other</Title><String>x</String></Connection>" +
                "</Connections></Settings>");

            // The registration is process-wide, hence the reset in finally: the next test expects
            // no decrypter to be registered.
            ServiceLocator.RegisterService<IDelphiDecrypter>(new ReversingDecrypter());
            try
            {
                var manager = new KxDelphiConnectionManager(folder);

                Assert.Equal(2, manager.Connections.Count);
                var main = manager.GetConnection("Main");
                Assert.IsType<DelphiConnection>(main);
                Assert.True(main.IsDefault);
                Assert.False(manager.GetConnection("Other").IsDefault);
                Assert.Equal("Server=db;Access=1", main.ConnectionString);
                Assert.Null(manager.GetConnection("Missing"));
            }
            finally
            {
                ServiceLocator.RegisterService<IDelphiDecrypter>(null);
            }
        }

        [Fact]
        public void DelphiConnectionWithoutARegisteredDecrypterHasNoConnectionString()
        {
            var folder = TempFolder();
            File.WriteAllText(Path.Combine(folder, "Garlezo.Connections.xml"),
                "<Connections><Connection><Title>Main</Title><String>secret</String></Connection></Connections>");

            Assert.False(new KxDelphiConnectionManager(folder).GetConnection("Main").HasConnectionString);
        }

        [Fact]
        public void BaseConnectionManagerReadsItsOwnFileAndAnEmptyFolderGivesNone()
        {
            var folder = TempFolder();
            File.WriteAllText(Path.Combine(folder, "Garlezo.Core.Connections.xml"),
                "<Connections><Connection><Name>Live</Name><ConnectionString>Server=a</ConnectionString>" +
                "<WebConnectionString>Server=w</WebConnectionString><Default>true</Default></Connection></Connections>");

            // Asking for "live" finds the connection named Live, so lookup by name ignores case
            // here.
            var live = new ConnectionManager(folder).GetConnection("live");

            Assert.Equal("Server=a", live.ConnectionString);
            Assert.Equal("Server=w", live.WebConnectionString);
            Assert.True(live.IsDefault);
            // A folder without Garlezo.Core.Connections.xml yields an empty list rather than an
            // exception.
            Assert.Empty(new ConnectionManager(TempFolder()).Connections);
        }

        [Fact]
        public void MachineFingerPrintIsEightGroupsOfFourHexDigitsAndStable()
        {
            // Assembly.GetType finds the type by name whether or not it is public. GetMethod(name)
            // finds only a public method, and Invoke with a null target and no arguments needs
            // Value to be static and parameterless.
            var method = typeof(ClientLicense).Assembly.GetType("KxLicensing.Client.MachineFingerPrint").GetMethod("Value");
            var value = (string)method.Invoke(null, null);

            // The pattern is eight uppercase groups of four hex digits joined by seven dashes, 39
            // characters in all.
            Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){7}$"), value);
            Assert.Equal(value, (string)method.Invoke(null, null));
        }

        [Fact]
        public void BruteForceBlockerBlocksAnAddressAfterItsStrikesOnly()
        {
            var blocker = new KxBruteForceBlocker();
            for (var i = 0; i < 4; i++)
            {
                Assert.False(blocker.AddStrike("10.0.0.1"));
            }

            Assert.True(blocker.AddStrike("10.0.0.1"));
            Assert.False(blocker.AddStrike("10.0.0.2"));
        }
    }
}
