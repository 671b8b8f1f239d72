/*
 * Tests the SetCurrentControlParameters and GetCurrentControlParameters device services. They
 * check how an XML control-parameter document is spread over drive parameters and environment
 * attributes, how per-parameter results are published back as XML, and when nothing is applied.
 * xUnit builds a new class instance for every test, so each test starts from a fresh DriveHost
 * with default parameter values. The Drive, Environment and Published helpers only build attribute
 * paths and parse the published XML, so every assertion reads real manager state.
 */
using System.IO;
using System.Linq;
using System.Xml;
using DriveStandIn;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using Xunit;

namespace DeviceServices.Common.Tests
{
    public class ControlParametersTests
    {
        /// <summary>
        /// Two groups: Ethernet settings, and user parameters. In the user group TFR is expected to
        /// be refused and NOPE is not a known drive parameter. lockedForChanges on a Parameter
        /// decides whether the matching drive parameter ends up readonly.
        /// </summary>
        private const string ControlParameters =
            "<CetControlParameters>" +
            "<ParameterGroup id='EthernetParameters' lockedForChanges='false'>" +
            "<Parameter id='IPAddress' value='127.0.0.2' lockedForChanges='True'/>" +
            "<Parameter id='GatewayAddress' value='127.0.0.1' lockedForChanges='false'/>" +
            "<Parameter id='Subnet' value='255.0.0.0' lockedForChanges='false'/>" +
            "<Parameter id='DHCPEnabled' value='false' lockedForChanges='false'/>" +
            "<Parameter id='DeviceName' value='Axis-12' lockedForChanges='false'/>" +
            "</ParameterGroup>" +
            "<ParameterGroup id='ParameterList' lockedForChanges='false'>" +
            "<Parameter id='ACC' value='45' lockedForChanges='true'/>" +
            "<Parameter id='CHCF' value='2' lockedForChanges='false'/>" +
            "<Parameter id='TFR' value='700' lockedForChanges='false'/>" +
            "<Parameter id='NOPE' value='1' lockedForChanges='false'/>" +
            "</ParameterGroup>" +
            "</CetControlParameters>";

        private readonly DriveHost host = new DriveHost();

        /// <summary>
        /// Callers pass the code plus attribute, e.g. "ACC|ATB#Value", appended to the RAM
        /// configuration path of the drive model.
        /// </summary>
        private IAttribute Drive(string path)
        {
            return host.DriveParametersManager.GetAttribute("MDL#DeviceParameters|CFG#RAM|PRM#" + path);
        }

        private IAttribute Environment(string path)
        {
            return host.EnvironmentParametersManager.GetAttribute("MDL#Environment|" + path);
        }

        /// <summary>
        /// Parses the XML string held in the given ApplicativeStates attribute and returns the
        /// Parameter element with that id. If no element matches, the cast yields null and the
        /// caller's GetAttribute throws.
        /// </summary>
        private XmlElement Published(string attributeId, string parameterId)
        {
            XmlDocument published = new XmlDocument();
            published.LoadXml(Environment("CFG#States|CFG#ApplicativeStates|ATB#" + attributeId).AsString());
            return (XmlElement)published.SelectSingleNode("//Parameter[@id='" + parameterId + "']");
        }

        [Fact]
        public void AppliesEthernetAndUserControlParameters()
        {
            // With MotorRunning true, the assertions below expect TFR to keep 600 instead of the
            // requested 700, with lastError ParameterIsReadOnly.
            Environment("CFG#States|CFG#DeviceStates|PRM#MotorRunning|ATB#value").ChangeFrom(this, true);

            Assert.Equal(new object[] { true }, host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", ControlParameters));

            Assert.Equal(new object[] { (ushort)127, (ushort)0, (ushort)0, (ushort)2 }, new[] { "IPC1", "IPC2", "IPC3", "IPC4" }.Select(code => Drive(code + "|ATB#Value").AsObject()));
            // IPAddress is locked, so its octets become readonly. GatewayAddress is not locked, so
            // IPG1 stays writable.
            Assert.True(Drive("IPC4|ATB#readonly").AsBoolean());
            Assert.False(Drive("IPG1|ATB#readonly").AsBoolean());
            // First octet of Subnet 255.0.0.0.
            Assert.Equal((ushort)255, Drive("IPM1|ATB#Value").AsObject());
            // DHCPEnabled 'false' maps to the address mode MANU.
            Assert.Equal("MANU", Drive("IPM|ATB#Value").AsString());
            Assert.True(Drive("IPM|ATB#readonly").AsBoolean());
            // DeviceName is expected in the PAN words with exactly these values, and PAN4 stays 0.
            Assert.Equal((ushort)0x4178, Drive("PAN0|ATB#Value").AsObject());
            Assert.Equal((ushort)0x3200, Drive("PAN3|ATB#Value").AsObject());
            Assert.Equal((ushort)0, Drive("PAN4|ATB#Value").AsObject());
            // DeviceName is also copied into both ProjectInformation attributes.
            Assert.Equal("Axis-12", Environment("CFG#ProjectInformation|ATB#DeviceName").AsString());
            Assert.Equal("Axis-12", Environment("CFG#ProjectInformation|ATB#DtmTag").AsString());

            Assert.Equal((ushort)45, Drive("ACC|ATB#Value").AsObject());
            Assert.True(Drive("ACC|ATB#readonly").AsBoolean());
            // The numeric value '2' is stored as the enumeration name SEP.
            Assert.Equal("SEP", Drive("CHCF|ATB#Value").AsString());
            Assert.Equal((ushort)600, Drive("TFR|ATB#Value").AsObject());
            // Refused and unknown parameters are reported per parameter through lastError in the
            // published UserControlParameters XML.
            Assert.Equal("ParameterIsReadOnly", Published("UserControlParameters", "TFR").GetAttribute("lastError"));
            Assert.Equal("ParameterDoesNotExists", Published("UserControlParameters", "NOPE").GetAttribute("lastError"));
            Assert.Equal("45", Published("UserControlParameters", "ACC").GetAttribute("value"));
            Assert.Equal("127.0.0.2", Published("EthernetControlParameters", "IPAddress").GetAttribute("value"));

            // With O1CT set to IO, a second apply carrying a new address must leave IPC1 at its
            // earlier 127.
            Drive("O1CT|ATB#Value").ChangeFromString(this, "IO");
            host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", ControlParameters.Replace("127.0.0.2", "10.0.0.2"));
            Assert.Equal((ushort)127, Drive("IPC1|ATB#Value").AsObject());
        }

        [Fact]
        public void AppliesTheAddressAndEthernetModes()
        {
            // Starts from DHCP so the test can show that AddressMode overrides it.
            Drive("IPM|ATB#Value").ChangeFromString(this, "DHCP");
            // Inserts AddressMode and EtherNetMode as the last parameters of the Ethernet group by
            // replacing the boundary between the two groups.
            string withModes = ControlParameters.Replace("</ParameterGroup><ParameterGroup id='ParameterList'",
                "<Parameter id='AddressMode' value='fixed' lockedForChanges='True'/><Parameter id='EtherNetMode' value='EthernetIP' lockedForChanges='True'/></ParameterGroup><ParameterGroup id='ParameterList'");

            host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", withModes);

            Assert.Equal("MANU", Drive("IPM|ATB#Value").AsString());
            Assert.True(Drive("IPM|ATB#readonly").AsBoolean());
            // EtherNetMode 'EthernetIP' is stored as the enumeration name ETHIP, readonly because
            // it is locked.
            Assert.Equal("ETHIP", Drive("ETHM|ATB#Value").AsString());
            Assert.True(Drive("ETHM|ATB#readonly").AsBoolean());

            // Empties the IP address and turns DHCPEnabled to 'true'. The replace matches only
            // that value, since the other 'false' strings belong to lockedForChanges.
            host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", ControlParameters.Replace("127.0.0.2", "").Replace("value='false'", "value='true'"));
            Assert.Equal("DHCP", Drive("IPM|ATB#Value").AsString());
            // An empty IPAddress leaves the earlier octets in place.
            Assert.Equal((ushort)127, Drive("IPC1|ATB#Value").AsObject());
        }

        [Fact]
        public void ReadsBackWhatWasApplied()
        {
            host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", ControlParameters);

            // The result array carries the XML string as its first element.
            object[] result = host.DriveDevice.ExecuteSynchronousDeviceService("GetCurrentControlParameters");

            XmlDocument read = new XmlDocument();
            read.LoadXml((string)result[0]);
            Assert.Equal("CetControlParameters", read.DocumentElement.Name);
            Assert.Equal("Axis-12", ((XmlElement)read.SelectSingleNode("//Parameter[@id='DeviceName']")).GetAttribute("value"));
            Assert.Equal("45", ((XmlElement)read.SelectSingleNode("//Parameter[@id='ACC']")).GetAttribute("value"));
            // The returned document is exactly the string stored in the ApplicativeStates
            // ControlParameters attribute.
            Assert.Equal(result[0], Environment("CFG#States|CFG#ApplicativeStates|ATB#ControlParameters").AsString());
        }

        [Fact]
        public void WithoutAnEthernetCardClearsAndReadsNothing()
        {
            // Without an Ethernet card (O1CT = IO), a stored document is planted so the test can
            // prove it gets cleared.
            Drive("O1CT|ATB#Value").ChangeFromString(this, "IO");
            Environment("CFG#States|CFG#ApplicativeStates|ATB#ControlParameters").ChangeFrom(this, "<CetControlParameters/>");

            // The service still reports success although nothing is applied.
            Assert.Equal(new object[] { true }, host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", ControlParameters));

            Assert.Equal("", Environment("CFG#States|CFG#ApplicativeStates|ATB#ControlParameters").AsString());
            // IPC1 keeps its default 0.
            Assert.Equal((ushort)0, Drive("IPC1|ATB#Value").AsObject());
            Assert.Equal(new object[] { "" }, host.DriveDevice.ExecuteSynchronousDeviceService("GetCurrentControlParameters"));
        }

        [Fact]
        public void ADriveModelWithoutO1ctFindsTheCardInO2ct()
        {
            // Builds a model holding only O2CT, an Enum<UInt16> with NO=0 and ETH=2 that defaults
            // to 2, and registers it under the drive manager id. The test expects the card to be
            // found through O2CT.
            ParametersManagerBrick model = new ParametersManagerBrick(DriveHost.DriveParametersManagerId);
            model.Load(new StringReader("MDL#DeviceParameters|CFG#RAM|PRM#O2CT Value:Enum<UInt16>(NO=0,ETH=2)=2"));
            host.Kernel.RegisterElement(model.Id, model);

            Assert.Equal(new object[] { true }, host.DriveDevice.ExecuteSynchronousDeviceService("SetCurrentControlParameters", ControlParameters));
            Assert.Contains("Axis-12", (string)host.DriveDevice.ExecuteSynchronousDeviceService("GetCurrentControlParameters")[0]);
        }
    }
}
