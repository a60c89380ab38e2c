/*
 * Finds HID devices whose vendor id is 11193 or 1240 and gives each a display name built from its
 * manufacturer, product and serial strings, then keeps these names in a cache keyed by file-system
 * name. A lazily created filtered device list supplies the devices, and its Changed event starts a
 * full cache rebuild in the background. Public lookups take syncObj and either rebuild or refresh
 * the cache through InitHidDevicesList before reading it. A full rebuild clears the cache and
 * retries string reads for about three seconds. It then puts back entries for devices still
 * attached and raises DeviceDetach for those that are gone. Descriptor tables from
 * TelvanorUsbDevUtil decide which devices are cached and answer type and product-id queries.
 */
#pragma warning disable CS1734

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using log4net;
using FwCore;

namespace HidUtils
{
    /// <summary>
    /// Утилита для поиска Telvanor Usb-Hid устройств.
    /// </summary>
    public static class UsbAdapterUtils
    {
        public static Guid QuickScanGuid { get; } = Guid.Parse("{968901F9-AC4F-4B99-82BA-048B11A9CDC6}");
        /// <summary>
        /// Raised only from a full rebuild, once for each cached entry whose device no longer
        /// appears in the device list; the single-pass refresh never raises it.
        /// </summary>
        public static event EventHandler<DeviceDetachedEventArgs> DeviceDetach;
        
        /// <summary>
        /// A device enters the cache only if some descriptor has its vendor id and lists its
        /// product id; the first such descriptor's UsbType decides whether the product id is stored
        /// in the entry.
        /// </summary>
        private static ISet<TelvanorUsbDevUtil.UsbDescriptor> ProductDescriptors => TelvanorUsbDevUtil.ProductDescriptors;
        /// <summary>
        /// Guards every cache rebuild and lookup; Monitor locks are reentrant, so public methods
        /// that already hold it can call InitHidDevicesList, which takes it again.
        /// </summary>
        private static readonly object syncObj = new object();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Keyed by file-system name: Item1 is the device, Item2 the display name, Item3 the
        /// product string with spaces removed, and Item4 the product id, or 0 when the matching
        /// descriptor's UsbType is Invalid.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<HidDevice, string, string, int>> hidDevices = new ConcurrentDictionary<string, Tuple<HidDevice, string, string, int>>();
        /// <summary>
        /// PublicationOnly can run GetTelvanorDevices on several threads at once. Each creation
        /// subscribes its own list, but only one instance is kept.
        /// </summary>
        private static readonly Lazy<FilteredDeviceList> lazyDeviceList = new Lazy<FilteredDeviceList>(GetTelvanorDevices, LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// The first read creates the filtered list and subscribes DeviceListOnChanged, so plugging
        /// or unplugging goes unnoticed until some method touches this property.
        /// </summary>
        private static FilteredDeviceList DeviceList => lazyDeviceList.Value;
        /// <summary>
        /// Separator between a display name and a product id in Enum and Enum2; e.g. name "Shkaf
        /// s/n: 30" with id 5 gives "Shkaf s/n: 30 ProductID: 5".
        /// </summary>
        private const string pidStr = " ProductID: ";
        
        /// <summary>
        /// Получить дескриптор HID устройства по альтернативному имени-строке
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static HidDevice GetHidDeviceByName(string name)
        {
            lock (syncObj)
            {
                // Each call is a full rebuild: the cache is cleared and every device's strings are
                // read again, which can retry for about three seconds before the ordinal name
                // match runs.
                InitHidDevicesList();
                return hidDevices.Values.FirstOrDefault(tuple => string.Equals(tuple.Item2, name, StringComparison.Ordinal))
                    ?.Item1;
            }
        }


        /// <summary>
        /// Получить дескриптор HID устройства по альтернативному имени-строке
        /// </summary>
        /// <param name="name"></param>
        /// <param name="hidDeviceName"></param>
        /// <param name="hidProductName"></param>
        /// <returns></returns>
        public static HidDevice GetHidDeviceByName(string name, out string hidDeviceName, out string hidProductName)
        {
            lock (syncObj)
            {
                InitHidDevicesList();
                // The display name and product string come from the same cached entry as the
                // device, so all three outputs are null together when no name matches.
                Tuple<HidDevice, string, string, int> tuple =
                    hidDevices.Values.FirstOrDefault(t => string.Equals(t.Item2, name, StringComparison.Ordinal));
                hidDeviceName = tuple?.Item2;
                hidProductName = tuple?.Item3;
                return tuple?.Item1;
            }
        }


        /// <summary>
        /// Возвращает короткое название HID устройства по коллекции строковых описаний:
        ///             Пример: 'АрМис Шкаф#30' или 'Telvanor-Mobile BluetoothCOM34'
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static string GetHidDeviceName(HidDevice dev)
        {
            // Drops the product string but uses the same cache lookup and fallback refresh.
            return GetHidDeviceName(dev, out string _);
        }


        /// <summary>
        /// Возвращает короткое название HID устройства по коллекции строковых описаний:
        ///             Пример: 'АрМис Шкаф#30' или 'Telvanor-Mobile BluetoothCOM34'
        /// </summary>
        /// <param name="hidDevice"></param>
        /// <param name="productString"></param>
        /// <returns></returns>
        public static string GetHidDeviceName(HidDevice hidDevice, out string productString)
        {
            lock (syncObj)
            {
                // The cache key; a hit returns without reading anything from the device.
                string fileSystemName = hidDevice.GetFileSystemName();
                if (hidDevices.TryGetValue(fileSystemName, out Tuple<HidDevice, string, string, int> tuple))
                {
                    productString = tuple.Item3;
                    return tuple.Item2;
                }
                // On a miss, a single-pass refresh adds uncached devices without clearing,
                // retrying or raising DeviceDetach; a device whose strings still cannot be read
                // yields null.
                InitHidDevicesList(onlyRefresh: true);
                if (hidDevices.TryGetValue(fileSystemName, out tuple))
                {
                    productString = tuple.Item3;
                    return tuple.Item2;
                }
                else
                {
                    productString = null;
                    return null;
                }
                
            }
        }


        internal static HidDevice[] EnumHidDevices()
        {
            lock (syncObj)
            {
                // Returns only devices that made it into the cache, so known devices whose strings
                // could not be read are left out.
                InitHidDevicesList();
                return hidDevices.Values.Select(tuple => tuple.Item1).ToArray();
            }
        }


        /// <summary>
        /// Вернуть альтернативные имена-строки Telvanor HID-устройств,
        /// построенные по коллекции строковых описаний.
        /// </summary>
        /// <param name="forLocalFactory"></param>
        /// <returns></returns>
        public static List<string> Enum(bool forLocalFactory)
        {
            lock (syncObj)
            {
                InitHidDevicesList();
                // The product id is appended only when forLocalFactory is false and Item4 is
                // nonzero; entries whose descriptor UsbType is Invalid store 0 and keep the bare
                // name.
                return hidDevices.Values
                                 .Select(tuple => 
                                  (forLocalFactory || tuple.Item4 == 0) ? tuple.Item2 : $"{tuple.Item2}{pidStr}{tuple.Item4}")
                                 .ToList();
            }
        }


        public static List<string> Enum2()
        {
            // Vendor ids 11193 and 1240 are the same filter used in GetTelvanorDevices. This list
            // is not cached and has no Changed handler.
            bool IsTelvanorDevice(Device dev)
            {
                return dev is HidDevice hidDevice &&
                       (hidDevice.VendorID == 11193 ||
                        hidDevice.VendorID == 1240);
            }

            var localList = new FilteredDeviceList();
            localList.Add(HidSharp.DeviceList.Local, IsTelvanorDevice);
            // Unlike Enum, this lists every vendor-matching device with or without a descriptor
            // and always appends the product id; a device whose strings cannot be read gives a
            // null name, so its entry is just the separator and id.
            return localList.GetHidDevices()
                            .Select(device => GetHidDeviceNameQuick(device, out _) + pidStr + device.ProductID.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            .ToList();
        }
        

        /// <summary>
        /// Пытаемся получить описание устройства по VID PID 
        ///     (FwCore.TelvanorUsbDevUtil.UsbDescriptor.Type == (int)FwCore.UsbTypeEnum.Invalid),
        ///     или по VID PID ProductString 
        ///     (FwCore.TelvanorUsbDevUtil.UsbDescriptor.Type != (int)FwCore.UsbTypeEnum.Invalid)
        /// </summary>
        public static ICollection<TelvanorUsbDevUtil.UsbDescriptor> TryGetDevTypeAndSubtypeForUSBVidPid(int vid, int pid, string productString)
        {
            // Capacity 1 fits the two special cases, which each add a single descriptor.
            var descriptors = new List<TelvanorUsbDevUtil.UsbDescriptor>(1);
            if (vid == 1240)
            {
                if (pid == 63) // Пыльный артефакт RR-PRO (2016г)
                {
                    // Compared ordinally with the product string; any other string, or null, gives
                    // subtype -1.
                    int subType = string.Equals(productString, "RR-PRO") ? (int)FwCore.DevSubTypeEnum.FireFighter_RR_Pro : -1;
                    descriptors.Add(new TelvanorUsbDevUtil.UsbDescriptor(vid, new[] {pid}, (int)FwCore.DevTypeEnum.Forteresse, subType, 0,
                        "Пыльный артефакт RR-PRO (2016г)",
                        FwCore.UsbTypeEnum.Invalid));
                    return descriptors;
                }
            }
            else if (vid == 11193 && pid == 0) // Пыльный артефакт RR-PROisp.UMT (2016г) 
            {
                // A null productString, such as after a failed string read, gives Invalid.
                int subType = (string.Equals(productString, "RR-PROisp.UMT")) 
                                ? (int)FwCore.DevSubTypeEnum.TOSI_FlatScreen 
                                    : productString?.Contains("Tablo-RR-PRO") == true 
                                        ? (int)FwCore.DevSubTypeEnum.DSP_FlatScreen : (int)FwCore.DevSubTypeEnum.Invalid;

                // The exact "RR-PROisp.UMT" test runs before the substring test, so only other
                // strings containing "Tablo-RR-PRO" get the DSP subtype; both special descriptors
                // carry UsbType Invalid.
                descriptors.Add(new TelvanorUsbDevUtil.UsbDescriptor(vid, new[] { pid }, (int)FwCore.DevTypeEnum.Forteresse, subType, 0,
                    "Пыльный артефакт RR-PROisp.UMT или Tablo-RR-PRO",
                    FwCore.UsbTypeEnum.Invalid));
                return descriptors;
            }
            else
                descriptors = ProductDescriptors
                            .Where(descriptor => descriptor.Vid == vid && descriptor.PiDs.Contains(pid)).ToList();
            // For other vendors the list holds every table descriptor with this vendor id that
            // lists the pid, and it is empty when none does.
            return descriptors;
        }
        

        private static void DeviceListOnChanged(object sender, DeviceListChangedEventArgs e)
        {
            // Runs on the thread pool so the change notification returns at once; the rebuild
            // waits on syncObj like any lookup and is a full rebuild that may raise DeviceDetach.
            Task.Run(() =>
            {
                InitHidDevicesList();
            });
        }


        private static string GetHidDeviceNameQuick(HidDevice dev, out string productString)
        {
            // If any string stays unreadable after all retries the whole name is null, while
            // productString may still hold a value read along the way.
            if (!GetHidDescs(dev, out string manufacturer, out productString, out var serialNumber))
                return null;
            return GetHidDeviceFriendlyName(productString, manufacturer, serialNumber);
        }


        private static bool GetHidDescs(HidDevice dev, out string manufacturer, out string productName, out string serialNumber)
        {
            manufacturer = null;
            productName = null;
            serialNumber = null;
            bool mfgFlag = false;
            // Makes up to Repeat passes with no pause between them; a manufacturer read that
            // succeeded is not repeated, and a product name or serial that is already non-blank is
            // kept, so each pass retries only what is still missing.
            int repeat = Repeat;
            while (repeat > 0)
            {
                repeat--;
                var success = true;
                // GetManufacturer succeeds even when the device reports no manufacturer, so a null
                // manufacturer never forces another pass.
                if ((!mfgFlag) && !GetManufacturer(dev, out manufacturer))
                    success = false;
                else
                    mfgFlag = true;
                if (string.IsNullOrWhiteSpace(productName) && !GetProductName(dev, out productName))
                    success = false;
                if (string.IsNullOrWhiteSpace(serialNumber) && !GetSerialNumber(dev, out serialNumber))
                    success = false;
                // A pass succeeds only when every read it attempted succeeded; reads skipped
                // because their value was already held count as success.
                if (success)
                    return true;
            }
            return false;
        }


        private static bool GetSerialNumber(HidDevice dev, out string serialNumber)
        {
            try
            {
                serialNumber = null;
                string str = dev.GetSerialNumber();
                // The serial string is split on single spaces; if "SN" occurs after the first
                // character, the fourth token minus its first two characters is used, otherwise
                // the third token. For example, "a b c SN123" gives "s/n: 123" and "a b 77" gives
                // "s/n: 77". Too few tokens throws, and the catch returns false.
                if (!string.IsNullOrWhiteSpace(str))
                    if (str.IndexOf("SN", StringComparison.Ordinal) > 0)
                        serialNumber = @"s/n: " + str.Split(new[] {' '})[3].Substring(2);
                    else
                        serialNumber = @"s/n: " + str.Split(new[] {' '})[2];
                // A blank device string leaves serialNumber null and counts as a failed read.
                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    log.Warn(@"Ошибка получения UsbHid SerialNumber");
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                log.Warn(@"Исключение при получении UsbHid SerialNumber");
                serialNumber = null;
                return false;
            }
        }


        private static bool GetProductName(HidDevice dev, out string productString)
        {
            try
            {
                // Spaces are removed so the product string forms one token in the display name and
                // in the cached Item3.
                productString = dev.GetProductName()?.Replace(" ", string.Empty);
                if (string.IsNullOrWhiteSpace(productString))
                {
                    log.Warn(@"Ошибка получения UsbHid ProductName");
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                log.Warn(@"Исключение при получении UsbHid ProductName");
                productString = null;
                return false;
            }
        }


        private static bool GetManufacturer(HidDevice dev, out string manufacturer)
        {
            try
            {
                // Spaces are removed as in GetProductName; a null or blank result still returns
                // true, and GetHidDeviceFriendlyName then leaves the manufacturer out.
                manufacturer = dev.GetManufacturer()?.Replace(" ", string.Empty);
                return true;
            }
            catch (Exception)
            {
                log.Warn(@"Исключение при получении UsbHid Manufacturer");
                manufacturer = null;
                return false;
            }
        }


        private static FilteredDeviceList GetTelvanorDevices()
        {
            bool IsTelvanorDevice(Device dev)
            {
                return dev is HidDevice hidDevice &&
                       (hidDevice.VendorID == 11193 ||
                        hidDevice.VendorID == 1240);
            }

            var localList = new FilteredDeviceList();
            localList.Add(HidSharp.DeviceList.Local, IsTelvanorDevice);
            // Changed on this list is what drives the background rebuilds through
            // DeviceListOnChanged.
            localList.Changed += DeviceListOnChanged;
            return localList;
        }
        

        private static string GetHidDeviceFriendlyName(string productString, string manufacturer, string serialNumber)
        {
            // Parts are joined with single spaces, manufacturer first when present; e.g. product
            // "ShkafA" and serial "s/n: 30" with no manufacturer give "ShkafA s/n: 30".
            if (string.IsNullOrWhiteSpace(manufacturer))
                return $"{productString} {serialNumber}";
            return $"{manufacturer} {productString} {serialNumber}";
        }


        private static void InitHidDevicesList(bool onlyRefresh = false)
        {
            bool FillDevList()
            {
                var result = true;
                // ToArray takes a snapshot of the shared filtered list before any strings are read
                // from the devices.
                foreach (var hidDevice in DeviceList.GetHidDevices().ToArray().AsParallel())
                {
                    int hidDeviceVendorID = hidDevice.VendorID;
                    int hidDeviceProductID = hidDevice.ProductID;

                    var addPid = false;
                    // Any stops at the first matching descriptor, so addPid reflects that
                    // descriptor's UsbType; a device that no descriptor matches is ignored and
                    // does not affect the result.
                    if (ProductDescriptors.Any(descriptor =>
                    {
                        var found = hidDeviceVendorID == descriptor.Vid &&
                                    descriptor.PiDs.Contains(hidDeviceProductID);
                        if (found)
                            addPid = descriptor.UsbType != FwCore.UsbTypeEnum.Invalid;
                        return found;
                    }))
                    {
                        string hidDeviceName;
                        string productString;
                        string fileSystemName = hidDevice.GetFileSystemName();

                        // Cached devices are not read again, so a refresh keeps their existing
                        // names; after a full rebuild's Clear, every device is read.
                        if (!hidDevices.ContainsKey(fileSystemName))
                        {
                            hidDeviceName = GetHidDeviceNameQuick(hidDevice, out productString);
                            // Only a non-blank name is cached; otherwise the pass reports failure
                            // so a full rebuild tries again.
                            if (!string.IsNullOrWhiteSpace(hidDeviceName))
                                hidDevices.AddOrUpdate(fileSystemName,
                                                       _ => Tuple.Create(hidDevice, hidDeviceName, productString, addPid ? hidDeviceProductID : 0),
                                                       (_, tuple) => Tuple.Create(hidDevice, hidDeviceName, productString, addPid ? hidDeviceProductID : 0));
                            else
                                result = false;
                        }
                    }
                }
                return result;
            }

            lock (syncObj)
            {
                // Snapshot taken before any change; its keys show which entries are new or gone,
                // and its values restore entries. ToDictionary stores each KeyValuePair as the
                // value, hence the .Value reads below.
                var devCopy = hidDevices.ToDictionary(p => p.Key);
                if (!onlyRefresh) 
                    hidDevices.Clear();

                var stopwatch = new Stopwatch();
                stopwatch.Start();
                int attempts = 1;
                bool goodResult;
                // A full rebuild repeats passes every 200 ms while some name is blank and under
                // three seconds have elapsed, so a pass ending at 2.9 s allows one more try; a
                // refresh makes exactly one pass.
                while (!(goodResult = FillDevList()) && 
                       (stopwatch.Elapsed.Seconds < 3) && 
                       !onlyRefresh)
                {
                    attempts++;
                    Thread.Sleep(200);
                }

                // Keys added by this call are only logged.
                foreach (var key in hidDevices.Keys.Except(devCopy.Select(p => p.Key)))
                {
                    hidDevices.TryGetValue(key, out var tuple);
                    log.DebugFormat("Новое устройство: {0}", tuple.Item2);
                }

                // Keys in the snapshot that are gone now raise DeviceDetach with the cached
                // display name. A device still attached whose strings could not be read this time
                // keeps its cached entry instead. The event is invoked while syncObj is held, so
                // handlers run inside the lock.
                foreach (var key in devCopy.Select(p => p.Key).Except(hidDevices.Keys))
                {
                    // Compares file-system names, the same key the cache uses.
                    if (DeviceList.GetHidDevices().Any(hidDevice => hidDevice.GetFileSystemName() == key))
                    {
                        hidDevices[key] = devCopy[key].Value;
                        continue;
                    }

                    log.DebugFormat("Устройство отсоединено: {0}", devCopy[key].Value.Item2);
                    // Handlers get a null sender and the display name from the snapshot.
                    DeviceDetach?.Invoke(null, new DeviceDetachedEventArgs(devCopy[key].Value.Item2));
                }

                // goodResult holds the last pass's outcome, so a late successful pass logs success
                // together with the number of attempts it took.
                if (goodResult)
                    log.Debug($@"Список Telvanor HID-устройств заполнен успешно c {attempts} попытки.");
                else
                    log.Warn(
                        $@"Список Telvanor HID-устройств построен с пропусками, было {attempts} попыток. Т.к. некоторых Telvanor HID-устройств так и не удалось получить описание, то такие устройства были пропущены.");
            }
        }


        public static ISet<int> GetKnownProductIDs(int type, int subType)
        {
            // Merges the product ids of every descriptor with this type and subtype into one set,
            // so an id shared by several descriptors appears once; no match gives an empty set.
            return new HashSet<int>(ProductDescriptors.Where(descriptor =>
                                                            descriptor.Type == type &&
                                                            descriptor.SubType == subType)
                                                        .SelectMany(descriptor => descriptor.PiDs));
        }


        internal static int QueryFirstUnusedDevicePID()
        {
            // One more than the largest product id across all descriptors, e.g. ids {3, 7, 12}
            // give 13; Max throws if no descriptor lists any id.
            return ProductDescriptors.SelectMany(p => p.PiDs).Max() + 1;
        }

        /// <summary>
        /// Number of passes GetHidDescs makes before giving up on a device's strings.
        /// </summary>
        private const int Repeat = 10;
    }


    /// <summary>
    /// Carries the display name cached for the device, taken from the snapshot because the device
    /// has already left the device list when the event is raised.
    /// </summary>
    public class DeviceDetachedEventArgs : EventArgs
    {
        public string DeviceName { get; }

        public DeviceDetachedEventArgs(string deviceName)
        {
            DeviceName = deviceName;
        }
    }
}
