// Stand-in for SenseLib's frame classes (the real sensor library cannot be had): the fields the
// program reads, filled by the sensor PC stand-in and carried as Serialization bytes.
using System;

namespace SenseLib.Acquisition.Kinect
{
    /// <summary>Which Kinect streams a sensor server asks for.</summary>
    public struct KinectSelection
    {
        public bool ColorImage;
        public bool DepthImage;
        public bool InfraredImage;
        public bool BodyImage;
        public bool BodyAndFace;
    }
}

namespace SenseLib.DataFrames.Kinect
{
    public class Joint
    {
        public float x;
        public float y;
        public float z;
        public float confidence;
    }

    public class SkeletonData
    {
        /// <summary>Null for an untracked body, else KinectFrame.MaxJoints joints in camera space (metres).</summary>
        public Joint[] jointsRaw;
    }

    public class BodyData
    {
        public ulong trackingId;
        public SkeletonData skeletonData = new SkeletonData();
    }

    /// <summary>
    /// Colour pixels are Bgra32, depth and infrared Gray16, body index Gray8. On the network the
    /// images are compressed; KinectSenseLib.BytesToFrame turns them back into raw pixels.
    /// </summary>
    public class KinectFrame
    {
        public const int FullWidthColor = 1920, FullHeightColor = 1080, FullWidthGray = 512, FullHeightGray = 424;

        public string SensorID;
        public DateTime Timestamp;
        public byte[] ColorImage;
        public byte[] DepthImage;
        public byte[] InfraImage;
        public byte[] BodyImage;
        public int WidthColor;
        public int HeightColor;
        public int WidthGray;
        public int HeightGray;
        public BodyData[] BodyFrame;

        public int MaxBodies { get { return 6; } }
        public int MaxJoints { get { return 25; } }

        public KinectFrame()
        {
            BodyFrame = new BodyData[MaxBodies];
            for (int i = 0; i < MaxBodies; i++)
            {
                BodyFrame[i] = new BodyData();
            }
        }

        /// <summary>Scales are fractions of the full colour and gray sizes.</summary>
        public KinectFrame(float colorScale, float grayScale) : this()
        {
            WidthColor = (int)(FullWidthColor * colorScale);
            HeightColor = (int)(FullHeightColor * colorScale);
            WidthGray = (int)(FullWidthGray * grayScale);
            HeightGray = (int)(FullHeightGray * grayScale);
        }
    }
}

namespace SenseLib.DataFrames.Localization
{
    public class LocalizationFrame
    {
        public string SensorID;
        public DateTime Timestamp;
        public double X;
        public double Y;
        public string Room;
        public string LocalizationOutput;
    }
}

namespace SenseLib.DataFrames.SleepSensor
{
    public class SleepSensorFrame
    {
        public string SensorID;
        public DateTime Timestamp;
        public int HeartRate;
        public int RespirationRate;
        public bool InBed;
        public string SleepSensorOutput;
    }
}

namespace SenseLib.DataFrames.PillDispenser
{
    public class PillDispenserFrame
    {
        public string SensorID;
        public DateTime Timestamp;
        public int Compartment;
        public bool Taken;
        public string PillDispenserOutput;
    }
}

namespace SenseLib.DataFrames.Wristband
{
    public class WristbandFrame
    {
        public string SensorID;
        public DateTime Timestamp;
        public int HeartRate;
        public int Steps;
        public double Acceleration;
        public string WristbandOutput;
    }
}

namespace SenseLib.DataFrames.VoiceTracker
{
    public class VoiceTrackerFrame
    {
        public string SensorID;
        public DateTime Timestamp;
        public double Angle;
        public double Level;
        public string VoiceTrackerSensorOutput;
    }
}
