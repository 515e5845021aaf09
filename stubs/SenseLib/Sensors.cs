// Stand-in for SenseLib's acquisition classes (the real sensor library cannot be had): each turns a
// frame's Serialization bytes back into its frame class.
using SenseLib.DataFrames.Kinect;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.PillDispenser;
using SenseLib.DataFrames.SleepSensor;
using SenseLib.DataFrames.VoiceTracker;
using SenseLib.DataFrames.Wristband;
using SenseLib.Utils;
using SenseLib.Utils.FrameOperations;

namespace SenseLib.Acquisition.Kinect
{
    public class KinectSenseLib
    {
        /// <summary>The frame with its images decompressed and its sizes taken from them.</summary>
        public KinectFrame BytesToFrame(byte[] data)
        {
            var frame = Serialization.Deserialize<KinectFrame>(data);
            if (frame.ColorImage != null)
                frame.ColorImage = Decompress.DecompressImage(frame.ColorImage, ref frame.WidthColor, ref frame.HeightColor, ColorTypes.Color);
            if (frame.DepthImage != null)
                frame.DepthImage = Decompress.DecompressImage(frame.DepthImage, ref frame.WidthGray, ref frame.HeightGray, ColorTypes.Gray);
            if (frame.InfraImage != null)
                frame.InfraImage = Decompress.DecompressImage(frame.InfraImage, ref frame.WidthGray, ref frame.HeightGray, ColorTypes.Gray);
            if (frame.BodyImage != null)
                frame.BodyImage = Decompress.DecompressImage(frame.BodyImage, ref frame.WidthGray, ref frame.HeightGray, ColorTypes.GrayRange);
            return frame;
        }

        public void DisposeKinectSenseLib() { }
    }
}

namespace SenseLib.Acquisition.Localization
{
    public class LocalizationSenseLib
    {
        public LocalizationFrame BytesToFrame(byte[] data) { return Serialization.Deserialize<LocalizationFrame>(data); }
        public void DisposeLocalizationSenseLib() { }
    }
}

namespace SenseLib.Acquisition.SleepSensor
{
    public class SleepSensorSenseLib
    {
        public SleepSensorFrame BytesToFrame(byte[] data) { return Serialization.Deserialize<SleepSensorFrame>(data); }
        public void DisposeSleepSensorSenseLib() { }
    }
}

namespace SenseLib.Acquisition.PillDispenser
{
    public class PillDispenserSenseLib
    {
        public PillDispenserFrame BytesToFrame(byte[] data) { return Serialization.Deserialize<PillDispenserFrame>(data); }
        public void DisposePillDispenserSenseLib() { }
    }
}

namespace SenseLib.Acquisition.Wristband
{
    public class WristbandSenseLib
    {
        public WristbandFrame BytesToFrame(byte[] data) { return Serialization.Deserialize<WristbandFrame>(data); }
        public void DisposeWristbandSenseLib() { }
    }
}

namespace SenseLib.Acquisition.VoiceTracker
{
    public class VoiceTrackerSenseLib
    {
        public VoiceTrackerFrame BytesToFrame(byte[] data) { return Serialization.Deserialize<VoiceTrackerFrame>(data); }
        public void DisposeVoiceTrackerSenseLib() { }
    }
}
