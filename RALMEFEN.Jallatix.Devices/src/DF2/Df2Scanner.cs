/*
 * Finds DF2 gauges over serial ports and Bluetooth and builds Df2Device instances for the base
 * scanner. ScanAsync probes every serial port name, minus excluded ones, at each configured baud
 * rate: it opens the port and sends the gauge name reading command. A port that answers is kept
 * under the reported name, and a silent USB port matching the vendor and product IDs is kept under
 * its connection string unless DeepScanOnly is set. BluetoothScanAsync discovers devices and waits
 * briefly for readable names. Every probed serial communication is closed again before it is
 * returned.
 */
using InTheHand.Net.Sockets;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALMEFEN.Communication;
using RALMEFEN.Devices;
using RALMEFEN.Jallatix.Devices.Df2;
namespace RALMEFEN.Jallatix.Devices.DF2
{
    public class Df2Scanner:ScannerBase
    {
        private const string VID ="0403";
        /// <summary>
        /// Each port is probed once per entry, so the single 9600 entry means one attempt per port.
        /// </summary>
        public int[] Baudrates = new[] { 9600 };
        public bool DeepScanOnly { get; set; }
        protected override DeviceBase GetDevice( ICommunication communication )
        {
            return new Df2Device( "DF2-{" + communication.Connection.Connection + "}", communication );
        }

        protected override void SetName( IDevice device, string name )
        {
            if ( device is Df2Device df2Device )
            {
                df2Device.SetDeviceName( name );
            }
        }

        protected override string GetModel( IDeviceConfiguration configuration )
        {
            return ExtendedMeasuringDeviceBase.SafeGet( () => configuration.Model, "DF2" );
        }
        
        public override async Task<IEnumerable<ICommunication>> ScanAsync( string[] excludeDevices )
        {
            return (await ScanAll( excludeDevices ))
                .Values.ToList();
        }

        public async Task<IEnumerable<ICommunication>> BluetoothScanAsync()
        {
            BluetoothClient bluetoothClinent = new BluetoothClient();
            var bluetoothDeviceInfo =  new BluetoothDeviceInfo[]{};

            try
            {
                await Task.Run(() =>
                    {
                        bluetoothDeviceInfo = bluetoothClinent.DiscoverDevices().ToArray();

                        for ( var index = 0; index < bluetoothDeviceInfo.Length; index++ )
                        {
                            var name = bluetoothDeviceInfo[index].DeviceName.Replace( ":", "" );
                            var loops = 0;
                            // A device whose name equals its address with the colons removed has
                            // not yet reported a real name; it is refreshed once a second, at most
                            // eleven times, and then whatever name is present is used.
                            while ( name == (bluetoothDeviceInfo[index].DeviceAddress).ToString() )
                            {
                                Thread.Sleep( 1000 );
                                bluetoothDeviceInfo[index].Refresh();
                                name = bluetoothDeviceInfo[index].DeviceName.Replace( ":", "" );
                                //10s to get valid name.
                                if ( loops++ == 10 )
                                    //Stop loop and hope for the best.
                                    break;
                            }
                        }
                    } );
            }
            finally
            {
                bluetoothClinent?.Close();
            }

            // Every discovered device is returned, whether or not a real name arrived.
            return bluetoothDeviceInfo.Select( deviceInfo => new BluetoothCommunication( new BluetoothConnection( deviceInfo ) ) );
        }

        private async Task<ConcurrentDictionary<string, ICommunication>> ScanAll( string[] excludeDevices )
        {
            var commDictionary = new ConcurrentDictionary<string, ICommunication>();

            await Task.Factory.StartNew( () =>
             {
                 IReadOnlyDictionary<string, string> df2Ports = new Dictionary<string, string>();
                 try
                 {
                     // On failure the lookup stays empty, so no port is flagged as USB and the
                     // fallback for silent ports adds nothing.
                     df2Ports = GetPortNames( VID, Df2Device.PID );
                 }
                 catch ( System.Exception e )
                 {
                     Logger.Debug( e, $"Error occured while scanning the gauge with VID and PID" );
                 }

                 // Port names listed more than once are probed only once.
                 var ports = System.IO.Ports.SerialPort.GetPortNames().Distinct();

                 if ( excludeDevices != null && excludeDevices.Any() )
                     ports = ports.Except( excludeDevices );

                 foreach ( var portName in ports )
                 {
                     Array.ForEach( Baudrates, baud =>
                     {
                         var communication = new ComCommunication( new Df2.Df2ComConnection( portName, baud ) { IsUSB = df2Ports.Keys.Contains( portName ) } );

                         try
                         {
                             communication.Open();

                             if ( communication.IsOpen )
                             {
                                 string sn = communication.Execute( Df2Commands.GaugeNameReadingCommand )?.Data as string;

                                 if ( !string.IsNullOrEmpty( sn ) )
                                 {
                                     var gaugeName = string.Empty;
                                     // Only replies starting with DF or ST, in any case, yield a
                                     // name: e.g. "DF2-01\r\nOK" splits to "DF2-01". Other
                                     // non-empty replies keep the empty key, so TryAdd keeps just
                                     // the first such port.
                                     if ( sn.StartsWith( "DF", StringComparison.InvariantCultureIgnoreCase ) ||
                                         sn.StartsWith( "ST", StringComparison.InvariantCultureIgnoreCase ) )
                                     {
                                         gaugeName = sn.Split( "\r\n", StringSplitOptions.RemoveEmptyEntries )[0].Trim( '\n', '\r', ' ' );
                                         communication.Flush();
                                     }

                                     // TryAdd ignores a key already present, so when one gauge
                                     // answers on several ports or baud rates only the first is
                                     // kept.
                                     commDictionary.TryAdd( gaugeName, communication );
                                 }
                                 else if ( !DeepScanOnly )
                                 {
                                     if ( ( (Df2ComConnection)(communication.Connection) ).IsUSB )
                                         commDictionary.TryAdd( communication.Connection.Connection, communication );
                                 }
                             }
                         }
                         catch ( ArgumentException )
                         {
                         }
                         catch ( System.ServiceModel.CommunicationException )
                         {
                         }
                         catch ( System.Exception )
                         {
                         }
                         finally
                         {
                             // Runs for accepted and rejected ports alike, so callers receive
                             // closed communications and must open them again; any exception above
                             // is swallowed and that port is skipped.
                             communication.Close();
                         }

                     } );
                 }

             } );

            return commDictionary;
        }

    }
}
