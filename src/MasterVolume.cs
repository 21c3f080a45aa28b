/*
 * Sets the system output volume through the Core Audio COM interfaces. GetMasterVolumeObject gets
 * the default render endpoint in the multimedia role from the device enumerator and activates its
 * endpoint-volume interface. SetMasterVolume then applies a scaled level and releases that
 * interface.
 */
using System;
using System.Runtime.InteropServices;

namespace windows_webview
{
    class MasterVolume
    {
        public static void SetMasterVolume(float newLevel)
        {
            IAudioEndpointVolume masterVol = null;
            try
            {
                masterVol = GetMasterVolumeObject();
                if (masterVol == null)
                    return;

                // The input is a percentage: 50 becomes 0.5. Guid.Empty passes no event context.
                masterVol.SetMasterVolumeLevelScalar(newLevel / 100f, Guid.Empty);
            }
            finally
            {
                if (masterVol != null)
                    Marshal.ReleaseComObject(masterVol);
            }
        }

        public static IAudioEndpointVolume GetMasterVolumeObject()
        {
            IMMDeviceEnumerator deviceEnumerator = null;
            IMMDevice speakers = null;

            try
            {
                deviceEnumerator =
                    (IMMDeviceEnumerator)(new MMDeviceEnumerator());

                deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out speakers);

                Guid IID_IAudioEndpointVolume = typeof(IAudioEndpointVolume).GUID;
                object o;
                speakers.Activate(ref IID_IAudioEndpointVolume, 0, IntPtr.Zero, out o);
                return (IAudioEndpointVolume)o;
            }
            finally
            {
                // Only the enumerator and device are released here. The activated volume interface
                // is returned unreleased, so the caller owns it, as SetMasterVolume's finally
                // shows.
                if (speakers != null)
                    Marshal.ReleaseComObject(speakers);
                if (deviceEnumerator != null)
                    Marshal.ReleaseComObject(deviceEnumerator);
            }
        }
    }
}
