/*
 * Builds the Windows set of device providers and routes all their discovery events into the base
 * manager's OnDeviceDiscovered handler. Each provider is created in its own try block. If a
 * constructor throws, the error is written to the console, that field stays null, and the other
 * providers still work. The Providers property then yields only the providers that were created,
 * in a fixed order, for the base class to drive.
 */
using System;
using System.Collections.Generic;
using Brimeto.Zenlelix.IO.Internal;

namespace Brimeto.Zenlelix.IO.Win32
{
    public class DeviceManager : DeviceManagerBase
    {
        readonly BluetoothProvider _btProviderPaired;
        readonly BluetoothProvider _btProviderScan;
        readonly NetworkProvider _ntProvider;        
        readonly WifiProvider _wifiProvider;
        readonly RadioProvider _radioProvider;
        readonly HaLowProvider _haLowProvider;
        readonly HaLowModuleProvider _haLowModuleProvider;

        public DeviceManager()
        {
            try
            {
                // Both Bluetooth providers come from one class and differ only by link type: one
                // reports paired devices that have serial ports, the other reports scanned
                // devices.
                _btProviderPaired = new BluetoothProvider(LinkType.BluetoothPaired);
                _btProviderPaired.DeviceDiscovered += OnDeviceDiscovered;
                _btProviderScan = new BluetoothProvider(LinkType.BluetoothScan);
                _btProviderScan.DeviceDiscovered += OnDeviceDiscovered;
            }
            catch (Exception bpEx)
            {
                // The two Bluetooth providers share this block. If the first one throws, the
                // second is never created; if only the second throws, the first stays registered
                // and in use.
                Console.WriteLine("BluetoothProvider not instantiable. " + bpEx);
            }

            try
            {
                _ntProvider = new NetworkProvider();
                _ntProvider.DeviceDiscovered += OnDeviceDiscovered;                
            }
            catch (Exception nwEx)
            {
                Console.WriteLine("DevicesProvider not instantiable. " + nwEx);
            }

            try
            {
                _wifiProvider = new WifiProvider();
                _wifiProvider.DeviceDiscovered += OnDeviceDiscovered;
            }
            catch (Exception wiEx)
            {
                Console.WriteLine("DevicesProvider not instantiable. " + wiEx);
            }

            try
            {
                _radioProvider = new RadioProvider();
                _radioProvider.DeviceDiscovered += OnDeviceDiscovered;
            }
            catch (Exception rfEx)
            {
                Console.WriteLine("DevicesProvider not instantiable. " + rfEx);
            }
            
            try
            {
                // HaLowProvider's constructor subscribes to the shared HaLow instance and may
                // query it. A failure there is caught by this block.
                _haLowProvider = new HaLowProvider();
                _haLowProvider.DeviceDiscovered += OnDeviceDiscovered;
            }
            catch (Exception halowEx)
            {
                Console.WriteLine("DevicesProvider not instantiable. " + halowEx);
            }

            try
            {
                _haLowModuleProvider = new HaLowModuleProvider();
                _haLowModuleProvider.DeviceDiscovered += OnDeviceDiscovered;
            }
            catch (Exception halowmEx)
            {
                Console.WriteLine("DevicesProvider not instantiable. " + halowmEx);
            }
        }

        protected override IEnumerable<IDeviceProvider> Providers
        {
            get
            {
                // Because this is an iterator, the null checks run again each time the sequence is
                // enumerated. The order is paired Bluetooth, scanned Bluetooth, network, Wi-Fi,
                // radio, HaLow, then HaLow module.
                if (_btProviderPaired != null)
                {
                    yield return _btProviderPaired;   
                }
                if (_btProviderScan != null)
                {
                    yield return _btProviderScan;
                }

                if (_ntProvider != null)
                {
                    yield return _ntProvider;
                }

                if (_wifiProvider != null)
                {
                    yield return _wifiProvider;
                }

                if (_radioProvider != null)
                {
                    yield return _radioProvider;
                }
                
                if (_haLowProvider != null)
                {
                    yield return _haLowProvider;
                }

                if (_haLowModuleProvider != null)
                {
                    yield return _haLowModuleProvider;
                }                

            }
        }
    }
}
