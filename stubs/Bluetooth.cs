// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth*, Windows.Storage.Streams,
// Windows.Foundation, AsTask, IBuffer.ToArray/AsBuffer), which Mono lacks. There is no radio: the device
// side (a test or a try) sends advertisements to the started watchers and registers the peripherals that
// connections find; writes to a characteristic are kept, and the device side answers with notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public AsyncOperation(TResult result)
        {
            // Every operation in this stub is already complete when it is returned, unlike Windows
            // Runtime operations, which can still be running when the caller gets them.
            Task = System.Threading.Tasks.Task.FromResult(result);
        }

        public Task<TResult> Task { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.Task;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            // Only the Buffer class below is accepted here; any other IBuffer throws
            // InvalidCastException, whereas the .NET extension reads the bytes of any buffer.
            return ((global::Windows.Storage.Streams.Buffer)source).Bytes.ToArray();
        }

        public static IBuffer AsBuffer(this byte[] source)
        {
            // AsBuffer copies the array in this stub (see the Buffer constructor), whereas the
            // .NET extension wraps the array itself, so later changes to the array do not show
            // through this buffer.
            return new global::Windows.Storage.Streams.Buffer(source);
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class Buffer : IBuffer
    {
        public Buffer(byte[] bytes)
        {
            Bytes = (byte[])bytes.Clone();
        }

        public byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }

    public class DataWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            _bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active
    }

    public class BluetoothLEAdvertisementDataSection
    {
        public BluetoothLEAdvertisementDataSection(byte dataType, IBuffer data)
        {
            DataType = dataType;
            Data = data;
        }

        public byte DataType { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEManufacturerData
    {
        public BluetoothLEManufacturerData(ushort companyId, IBuffer data)
        {
            CompanyId = companyId;
            Data = data;
        }

        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; }
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; set; }
        public short RawSignalStrengthInDBm { get; set; }
        public BluetoothLEAdvertisement Advertisement { get; set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private static readonly List<BluetoothLEAdvertisementWatcher> Started = new List<BluetoothLEAdvertisementWatcher>();

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            lock (Started) Started.Add(this);
        }

        public void Stop()
        {
            lock (Started) Started.Remove(this);
        }

        /// <summary>device side: one advertisement on the air, received by every started watcher</summary>
        public static void Advertise(ulong address, short rssi, BluetoothLEAdvertisement advertisement)
        {
            BluetoothLEAdvertisementWatcher[] watchers;
            lock (Started) watchers = Started.ToArray();
            var args = new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = address, RawSignalStrengthInDBm = rssi, Advertisement = advertisement };
            foreach (var watcher in watchers)
            {
                watcher.Received?.Invoke(watcher, args);
            }
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public class BluetoothLEDevice : IDisposable
    {
        private static readonly Dictionary<ulong, BluetoothLEDevice> Peripherals = new Dictionary<ulong, BluetoothLEDevice>();
        private readonly GattDeviceService[] _services;

        /// <summary>device side: a peripheral with its GATT services</summary>
        public BluetoothLEDevice(ulong address, params GattDeviceService[] services)
        {
            BluetoothAddress = address;
            _services = services;
        }

        public ulong BluetoothAddress { get; }

        /// <summary>device side: how many connections were opened and closed</summary>
        public int ConnectCount { get; private set; }
        public int DisconnectCount { get; private set; }

        /// <summary>device side: make the peripheral reachable (null removes it)</summary>
        public static void Register(ulong address, BluetoothLEDevice device)
        {
            lock (Peripherals)
            {
                if (device == null) Peripherals.Remove(address);
                else Peripherals[address] = device;
            }
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            BluetoothLEDevice device;
            lock (Peripherals) Peripherals.TryGetValue(bluetoothAddress, out device);
            if (device != null) device.ConnectCount++;
            return new AsyncOperation<BluetoothLEDevice>(device);
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            var found = _services.Where(s => s.Uuid == serviceUuid).ToList();
            return new AsyncOperation<GattDeviceServicesResult>(new GattDeviceServicesResult(GattCommunicationStatus.Success, found));
        }

        public void Dispose()
        {
            DisconnectCount++;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly GattCharacteristic[] _characteristics;

        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            _characteristics = characteristics;
        }

        public Guid Uuid { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            var found = _characteristics.Where(c => c.Uuid == characteristicUuid).ToList();
            return new AsyncOperation<GattCharacteristicsResult>(new GattCharacteristicsResult(GattCommunicationStatus.Success, found));
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas the Windows class releases the service's
        /// session with the device.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        private readonly List<byte[]> _written = new List<byte[]>();

        public GattCharacteristic(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>device side: the status every write gets</summary>
        public GattCommunicationStatus WriteStatus { get; set; } = GattCommunicationStatus.Success;

        /// <summary>device side: the notification configuration last written</summary>
        public GattClientCharacteristicConfigurationDescriptorValue Configuration { get; private set; }

        /// <summary>device side: every value written, oldest first</summary>
        public IReadOnlyList<byte[]> WrittenValues
        {
            get { lock (_written) return _written.ToArray(); }
        }

        /// <summary>device side: answers each accepted write (null: no answer)</summary>
        public Func<byte[], byte[]> Responder { get; set; }

        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            return new AsyncOperation<GattWriteResult>(new GattWriteResult(Write(value)));
        }

        /// <summary>
        /// writeOption is ignored: both options take the same path, record the value and return
        /// WriteStatus.
        /// </summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            return new AsyncOperation<GattCommunicationStatus>(Write(value));
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            // Only the value is kept and the status is always Success; Notify below raises
            // ValueChanged whatever Configuration holds, whereas a real peripheral sends
            // notifications only after this descriptor is set to Notify or Indicate.
            Configuration = value;
            return new AsyncOperation<GattCommunicationStatus>(GattCommunicationStatus.Success);
        }

        /// <summary>device side: send a notification</summary>
        public void Notify(byte[] value)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new Windows.Storage.Streams.Buffer(value)));
        }

        private GattCommunicationStatus Write(IBuffer value)
        {
            var bytes = ((Windows.Storage.Streams.Buffer)value).Bytes;
            lock (_written) _written.Add(bytes);
            if (WriteStatus != GattCommunicationStatus.Success) return WriteStatus;
            var answer = Responder?.Invoke(bytes);
            // 実機と同じく、応答通知は書き込み完了の後に届く
            if (answer != null) Task.Run(() => Notify(answer));
            return WriteStatus;
        }
    }
}
