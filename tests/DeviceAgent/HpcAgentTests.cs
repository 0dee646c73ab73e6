using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Device.Net;
using Jallatix.Tests.Agent;
using Jallatix.WebAgent.Core.DeviceManagers;
using RALMEFEN.Communication;
using RALMEFEN.DeviceAgent.Common;
using RALMEFEN.GarvoNia.FileSystemDevices;
using Xunit;

namespace Jallatix.Tests.DeviceAgent
{
    /// <summary>
    /// The stand-in HID interface of an HPC gauge whose drive is a folder laid out as the gauge lays it out, in the
    /// working directory (the device takes the drive's root from the folder's name).
    /// </summary>
    public sealed class HpcStandIn : DeviceStandIns
    {
        public const string Drive = "hpc-drive";

        public HpcStandIn() : base("--hpc", LayOut())
        {
        }

        private static string LayOut()
        {
            if (Directory.Exists(Drive))
                Directory.Delete(Drive, true);
            foreach (var (file, text) in new[]
            {
                (@"GarvoNia\Device.xml", "<Device><GUID>HPC-G1</GUID><Model>HPC50</Model><SerialNumber>123</SerialNumber><FirmwareVersion>2.0</FirmwareVersion>" +
                    "<DataLoggerEnabled>true</DataLoggerEnabled><Modules><Module><Type>PG</Type><SerialNumber>9</SerialNumber><BaseUnit>PSI</BaseUnit></Module></Modules></Device>"),
                ("GarvoNia/Settings/ActiveConfiguration.xml", "<Settings><AutoOffTimeout>10</AutoOffTimeout><MessageStore>HI</MessageStore></Settings>"),
                ("GarvoNia/User Calibration/UserCalibration.xml", "<UserCalibration><Module><Type>PG</Type><Offset>1.5</Offset></Module></UserCalibration>")
            })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Drive, file)));
                File.WriteAllText(Path.Combine(Drive, file), text);
            }

            return Path.GetFullPath(Drive);
        }
    }

    /// <summary>
    /// HPC gauges are found by their removable drive (HpcScanner asks DriveInfo), which these machines cannot give, so the
    /// gauge is opened as the scanner opens it, on the folder, and its configuration is changed through the agent's
    /// FileSystemDeviceManager as the hub's UpdateConfiguration does.
    /// </summary>
    [Collection("Agent")]
    public class HpcAgentTests : IClassFixture<HpcStandIn>
    {
        private readonly AgentHost _agent;

        public HpcAgentTests(AgentHost agent, HpcStandIn gauge) => _agent = agent;

        [Fact(Timeout = 60000)]
        public async Task An_HPC_on_a_folder_is_identified_read_and_changed_through_its_manager()
        {
            var hid = (await Device.Net.DeviceManager.Current.GetDevicesAsync(new[] { new FilterDeviceDefinition { VendorId = 0x1FA2, ProductId = 0x3000 } })).Single();
            await hid.InitializeAsync();
            hid.Close();
            HpcDevice Open() => new HpcDevice(new HidCommunication(new RemovableDriveHidConnection
            {
                Connection = hid.DeviceId, VendorId = 0x1FA2, ProductId = 0x3000, FileSystem = new DirectoryInfo(HpcStandIn.Drive)
            }));

            var device = Open();
            Assert.Equal(("HPC50-123", 10), (device.Name, ((HpcConfiguration)device.ReadConfiguration()).AutoOffTimeout));
            var manager = _agent.Api.DeviceManagers.OfType<FileSystemDeviceManager>().Single();
            var response = manager.SetDeviceProperties(new DeviceInfo { Name = device.Name, Device = device },
                "<HPC50Configuration><Settings><AutoOffTimeout>30</AutoOffTimeout></Settings></HPC50Configuration>");

            Assert.True(response.IsSuccess, response.Error);
            Assert.Equal("30", XDocument.Load(Path.Combine(HpcStandIn.Drive, "GarvoNia/Settings/ActiveConfiguration.xml")).Root.Element("AutoOffTimeout").Value);
            Assert.Equal(30, ((HpcConfiguration)Open().ReadConfiguration()).AutoOffTimeout);
        }
    }
}
