// Stand-in for DPUruNet, the .NET SDK of the DigitalPersona U.are.U fingerprint reader, and for
// the device itself, neither of which can be had here. It holds only the members that
// src/reader.cs calls. Each folder listed in DPURUNET_READERS is one reader; an image file put
// into it is a finger on the reader. Features are a 16 x 16 grid of mean grey values, so only
// the same picture matches.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace DPUruNet
{
    public static class Constants
    {
        public enum ResultCode { DP_SUCCESS, DP_FAILURE, DP_TOO_SMALL_AREA, DP_ENROLLMENT_INVALID_SET }
        public enum CapturePriority { DP_PRIORITY_COOPERATIVE }
        public enum CaptureProcessing { DP_IMG_PROC_DEFAULT }
        public enum CaptureQuality { DP_QUALITY_GOOD, DP_QUALITY_CANCELED }
        public enum ReaderStatuses { DP_STATUS_READY, DP_STATUS_BUSY, DP_STATUS_NEED_CALIBRATION }

        public static class Formats
        {
            public enum Fid { ANSI }
            public enum Fmd { ANSI }
        }
    }

    public class ReaderCollection : List<Reader>
    {
        /// <summary>
        /// Unlike DPUruNet, which lists the attached readers, this builds one Reader per folder
        /// named in DPURUNET_READERS, split on Path.PathSeparator; unset or empty gives an empty
        /// collection.
        /// </summary>
        public static ReaderCollection GetReaders()
        {
            ReaderCollection readers = new ReaderCollection();
            string list = Environment.GetEnvironmentVariable("DPURUNET_READERS");
            foreach (string folder in (list ?? "").Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                readers.Add(new Reader(folder));
            }
            return readers;
        }
    }

    public class ReaderDescription { public string Name; }
    public class ReaderStatus { public Constants.ReaderStatuses Status = Constants.ReaderStatuses.DP_STATUS_READY; }
    public class Capabilities { public int[] Resolutions = { 500 }; }

    public class Reader : IDisposable
    {
        public delegate void CaptureCallback(CaptureResult captureResult);
        public event CaptureCallback On_Captured;
        public ReaderDescription Description { get; } = new ReaderDescription();
        public ReaderStatus Status { get; } = new ReaderStatus();
        public Capabilities Capabilities { get; } = new Capabilities();
        private volatile bool _capturing;

        public Reader(string folder)
        {
            Description.Name = folder;
        }

        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            return Directory.Exists(Description.Name) ? Constants.ResultCode.DP_SUCCESS : Constants.ResultCode.DP_FAILURE;
        }

        /// <summary>
        /// Always DP_SUCCESS, and Status never leaves DP_STATUS_READY, whereas the SDK queries the
        /// device.
        /// </summary>
        public Constants.ResultCode GetStatus()
        {
            return Constants.ResultCode.DP_SUCCESS;
        }

        /// <summary>
        /// Empty here; the SDK calibrates the device.
        /// </summary>
        public void Calibrate()
        {
        }

        /// <summary>
        /// format, processing and resolution are ignored; success needs only the folder to exist.
        /// </summary>
        public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
        {
            if (!Directory.Exists(Description.Name))
                return Constants.ResultCode.DP_FAILURE;
            _capturing = true;
            new Thread(WaitForFingers) { IsBackground = true }.Start();
            return Constants.ResultCode.DP_SUCCESS;
        }

        private void WaitForFingers()
        {
            while (_capturing)
            {
                Fid fid = null;
                string file = Directory.GetFiles(Description.Name).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (file != null)
                {
                    try { fid = ReadImage(file); }
                    catch (Exception) { } // still being written: taken on a later pass
                }
                if (fid == null)
                {
                    Thread.Sleep(50);
                    continue;
                }
                File.Delete(file);
                On_Captured?.Invoke(new CaptureResult { Data = fid, Quality = Constants.CaptureQuality.DP_QUALITY_GOOD });
                if (!_capturing)
                    return;
            }
            On_Captured?.Invoke(new CaptureResult { Quality = Constants.CaptureQuality.DP_QUALITY_CANCELED });
        }

        private static Fid ReadImage(string file)
        {
            using (Bitmap bmp = new Bitmap(file))
            {
                Fid.Fiv fiv = new Fid.Fiv { Width = bmp.Width, Height = bmp.Height, RawImage = new byte[bmp.Width * bmp.Height] };
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        fiv.RawImage[y * bmp.Width + x] = (byte)((c.R + c.G + c.B) / 3);
                    }
                Fid fid = new Fid();
                fid.Views.Add(fiv);
                return fid;
            }
        }

        public void CancelCapture()
        {
            _capturing = false;
        }

        public void Dispose()
        {
            CancelCapture();
        }
    }

    public class Fid
    {
        public class Fiv
        {
            public byte[] RawImage;
            public int Width;
            public int Height;
        }

        public List<Fiv> Views = new List<Fiv>();
    }

    public class CaptureResult
    {
        public Fid Data;
        public Constants.ResultCode ResultCode = Constants.ResultCode.DP_SUCCESS;
        public Constants.CaptureQuality Quality;
    }

    public class DataResult<T>
    {
        public T Data;
        public Constants.ResultCode ResultCode;
    }

    public class CompareResult
    {
        public int Score;
        public Constants.ResultCode ResultCode;
    }

    public class Fmd
    {
        internal const int Grid = 16;
        internal byte[] Features;

        /// <summary>
        /// Writes a bare Fmd element holding the Base64 features, not the SDK's template XML, so
        /// only this DeserializeXml reads it back.
        /// </summary>
        public static string SerializeXml(Fmd fmd)
        {
            return new XElement("Fmd", Convert.ToBase64String(fmd.Features)).ToString();
        }

        public static Fmd DeserializeXml(string xml)
        {
            XElement element = XElement.Parse(xml);
            byte[] features = Convert.FromBase64String(element.Value);
            if (element.Name != "Fmd" || features.Length != Grid * Grid)
                throw new FormatException("Not an Fmd: " + element.Name);
            return new Fmd { Features = features };
        }
    }

    public static class FeatureExtraction
    {
        /// <summary>
        /// The format argument is ignored.
        /// </summary>
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        {
            Fid.Fiv fiv = fid.Views[0];
            if (fiv.RawImage.Count(p => p < 128) * 10 < fiv.RawImage.Length)
                return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_TOO_SMALL_AREA };
            long[] sums = new long[Fmd.Grid * Fmd.Grid];
            long[] counts = new long[sums.Length];
            for (int y = 0; y < fiv.Height; y++)
                for (int x = 0; x < fiv.Width; x++)
                {
                    int cell = y * Fmd.Grid / fiv.Height * Fmd.Grid + x * Fmd.Grid / fiv.Width;
                    sums[cell] += fiv.RawImage[y * fiv.Width + x];
                    counts[cell]++;
                }
            byte[] features = sums.Select((s, i) => (byte)(s / Math.Max(1, counts[i]))).ToArray();
            return new DataResult<Fmd> { Data = new Fmd { Features = features }, ResultCode = Constants.ResultCode.DP_SUCCESS };
        }
    }

    public static class Comparison
    {
        // A dissimilarity: 0 for equal features, 0x7fffffff for the largest possible difference.
        public static CompareResult Compare(Fmd first, int firstView, Fmd second, int secondView)
        {
            long difference = first.Features.Zip(second.Features, (a, b) => (long)Math.Abs(a - b)).Sum();
            return new CompareResult { Score = (int)(difference * int.MaxValue / (255L * first.Features.Length)), ResultCode = Constants.ResultCode.DP_SUCCESS };
        }
    }

    public static class Enrollment
    {
        /// <summary>
        /// The format argument is ignored.
        /// </summary>
        public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd format, IEnumerable<Fmd> fmds)
        {
            List<Fmd> set = fmds.ToList();
            if (set.Count == 0 || set.Any(f => Comparison.Compare(set[0], 0, f, 0).Score >= int.MaxValue / 100000))
                return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_ENROLLMENT_INVALID_SET };
            byte[] mean = new byte[set[0].Features.Length];
            for (int i = 0; i < mean.Length; i++)
                mean[i] = (byte)set.Average(f => f.Features[i]);
            return new DataResult<Fmd> { Data = new Fmd { Features = mean }, ResultCode = Constants.ResultCode.DP_SUCCESS };
        }
    }

    public class Tracer : IDisposable
    {
        public Tracer(string name)
        {
        }

        public void Dispose()
        {
        }
    }
}
