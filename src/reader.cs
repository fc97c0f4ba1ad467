/*
 * Drives a fingerprint reader through DPUruNet and exposes it to COM clients for three tasks: a
 * plain capture, a 1:1 verification against a stored template, and a four-capture enrollment.
 * Capture, Verification and Enrollment each pick a reader with getReader and show a modal dialog
 * whose _sender is this object. StartCapture, StartVerification and StartEnrollment open the
 * reader and register one of the On* handlers, which runs when the device reports a finger image.
 * Results travel back through shared fields (verify, HuellaXml, count, preenrollmentFmds) and
 * through files built from the dir prefix. When a handler finishes a task it disposes _reader and
 * sets it to null, so getReader must run again before the next OpenReader can succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace freader
{
    [
        ClassInterface(ClassInterfaceType.None),
        Guid("6EED6548-313B-4C04-83BE-D73218C99DCA"),
    ComSourceInterfaces(typeof(IComClassreaderEvents)),
    ComVisible(true),
    ProgId("BELTEREX.Freader")
    ]

    public class reader : IComClassreader
    {
        /// <summary>
        /// Holds the device the Start* methods open; getReader assigns it, and the handlers,
        /// CloseCapture and CancelCaptureAndCloseReader set it to null after disposing it.
        /// </summary>
        public DPUruNet.Reader CurrentReader
        {
            get { return _reader; }
            set { _reader = value; }
        }

        /// <summary>
        /// The prefix is joined to file names by plain concatenation, so it needs a trailing
        /// separator: "C:\\data\\" yields "C:\\data\\huella.xml", while "C:\\data" yields
        /// "C:\\datahuella.xml".
        /// </summary>
        public void dirName(string dirName)
        {
            dir = dirName;
        }

        private DPUruNet.ReaderCollection _readers;
        private DPUruNet.Reader _reader;
        /// <summary>
        /// Equals int.MaxValue, 2147483647; OnCapturedVerify divides it to get the match threshold.
        /// </summary>
        private const int PROBABILITY_ONE = 0x7fffffff;

        /// <summary>
        /// Only huella.xml, huella.rsp and huella.bmp use this prefix; count.txt and error.txt are
        /// written relative to the current directory.
        /// </summary>
        public string dir = "";

        //Las Siguientes seria para el Verify 1:1
        DPUruNet.Fmd firstFinger;
        /// <summary>
        /// firstFinger is the stored template read from XML; secondFinger is the live capture
        /// compared against it.
        /// </summary>
        DPUruNet.Fmd secondFinger;
        /// <summary>
        /// Set by OnCapturedVerify and reset to false before each verification, so a dialog closed
        /// before any match leaves it false.
        /// </summary>
        public bool verify = false;
        /// <summary>
        /// Holds the template XML passed to StartVerification, or the XML produced by a successful
        /// enrollment.
        /// </summary>
        public String HuellaXml = null;
        public String Huellab64 = null;
        public String Uniqueid = null;

        //Se obtiene la libreria, y se coloca en un objeto
        public String getReader()
        {
            // Any exception while enumerating makes the method return "" instead of a name.
            try
            {
                _readers = DPUruNet.ReaderCollection.GetReaders();
                if (_readers.Count == 0)
                {
                    // On this early return _reader is left as it was and is not cleared.
                    return "";
                }

                // Each pass overwrites _reader, so the last device in the collection wins; with
                // two readers attached, the second is used.
                foreach (DPUruNet.Reader r in _readers)
                {
                    _reader = r;
                }
            }
            catch (Exception)
            {
                return "";
            }
            return _reader.Description.Name;
        }

        //Parte para la Funcion de Captura
        private Capture _capture;
        /// <summary>
        /// The dialog is disposed and set to null after it closes, so every call builds a fresh
        /// one.
        /// </summary>
        public void Capture()
        {
            // Reselects a reader because an earlier handler may have disposed _reader and set it
            // to null.
            getReader();

            if (_capture == null)
            {
                _capture = new Capture();
                _capture._sender = this;
            }
            _capture.ShowDialog();
            _capture.Dispose();
            _capture = null;
        }

        /// <summary>
        /// Throws when no reader is selected or the open fails; otherwise the result arrives later
        /// in OnCaptured.
        /// </summary>
        public void StartCapture()
        {
            if (!OpenReader()) throw new Exception("No se pudo abrir el lector.");
            StartCaptureAsync(this.OnCaptured);
        }

        //Parte para la Funcion de Verificacion 1:1
        private Verification _verification;
        /// <summary>
        /// The verdict is whatever OnCapturedVerify left in verify by the time the dialog closes.
        /// </summary>
        public bool Verification(String Huellab64)
        {
            getReader();

            this.Huellab64 = Huellab64;
            // Clears any verdict left from an earlier call before the dialog runs.
            verify = false;

            if (_verification == null)
            {
                _verification = new Verification();
                _verification._sender = this;
            }
            _verification.ShowDialog();
            _verification.Dispose();
            _verification = null;

            return verify;
        }

        /// <summary>
        /// Clears both templates and the verdict first, so no comparison can reuse a finger from an
        /// earlier run.
        /// </summary>
        public void StartVerification(String HuellaXml)
        {
            firstFinger = null;
            secondFinger = null;
            verify = false;
            this.HuellaXml = HuellaXml;

            // The stored template is loaded before the reader opens, because the handler compares
            // against it as soon as a capture arrives.
            firstFinger = DPUruNet.Fmd.DeserializeXml(HuellaXml);

            if (!OpenReader()) throw new Exception("No se pudo abrir el lector.");
            StartCaptureAsync(OnCapturedVerify);
        }




        private Enrollment _enroll;
        /// <summary>
        /// Returns HuellaXml, which OnCapturedEnroll sets only when enrollment succeeds;
        /// StartEnrollment resets it to null, so a cancelled enrollment returns null.
        /// </summary>
        public String Enrollment()
        {
            getReader();

            // Show form.
            if (_enroll == null)
            {
                _enroll = new Enrollment();
                _enroll._sender = this;
            }
            _enroll.ShowDialog();
            _enroll.Dispose();
            _enroll = null;

            // The reader is closed here unless the capture handler has already disposed of it
            // after a successful or invalid enrollment.
            CloseCapture();

            return HuellaXml;
        }

        /// <summary>
        /// Starts from an empty list and a zero count, so captures from an earlier attempt are not
        /// mixed in.
        /// </summary>
        public void StartEnrollment()
        {
            preenrollmentFmds = new List<DPUruNet.Fmd>();

            count = 0;
            HuellaXml = null;
            if (!OpenReader()) throw new Exception("No se pudo abrir el lector.");
            StartCaptureAsync(this.OnCapturedEnroll);
        }





        // Called asynchronously when data is captured.
        public void OnCaptured(DPUruNet.CaptureResult captureResult)
        {
            try
            {
                // Check capture quality and throw an error if bad.
                if (!CheckCaptureResult(captureResult))
                    return;

                DPUruNet.DataResult<DPUruNet.Fmd> resultConversion;

                // Each view is written to huella.bmp by CreateBitmap, and the returned bitmap is
                // disposed at once; with several views the file ends up holding the last one.
                foreach (DPUruNet.Fid.Fiv fiv in captureResult.Data.Views)
                {
                    CreateBitmap(fiv.RawImage, fiv.Width, fiv.Height).Dispose();
                }

                // Extract feature set from captured fingerprint image
                resultConversion = DPUruNet.FeatureExtraction.CreateFmdFromFid(captureResult.Data, DPUruNet.Constants.Formats.Fmd.ANSI);
                // A failed extraction throws into the empty catch, so no XML is written and the
                // reader is not disposed.
                if (resultConversion.ResultCode != DPUruNet.Constants.ResultCode.DP_SUCCESS)
                {
                    throw new Exception(resultConversion.ResultCode.ToString());
                }

                // Serialize Xml - Write it to a file
                System.IO.File.WriteAllText(dir + "huella.xml", DPUruNet.Fmd.SerializeXml(resultConversion.Data));


                // Dispose of reader handle and dialog.
                if (_reader != null)
                {
                    // Cancelling before Dispose stops the pending asynchronous capture, and
                    // setting the field to null makes later close calls skip it.
                    _reader.CancelCapture();
                    _reader.Dispose();
                    _reader = null;
                }

            }
            catch (Exception)
            {
                
            }
        }




        /// <summary>
        /// Writes "OK" or "NO" to huella.rsp and sets verify; errors thrown here end in the empty
        /// catch below.
        /// </summary>
        public void OnCapturedVerify(DPUruNet.CaptureResult captureResult)
        {
            try
            {
                // Check capture quality and throw an error if bad.
                if (!CheckCaptureResult(captureResult))
                    return;

                DPUruNet.DataResult<DPUruNet.Fmd> resultConversion = DPUruNet.FeatureExtraction.CreateFmdFromFid(captureResult.Data, DPUruNet.Constants.Formats.Fmd.ANSI);
                if (resultConversion.ResultCode != DPUruNet.Constants.ResultCode.DP_SUCCESS)
                {
                    // A capture with too small a finger area writes no response and keeps the
                    // reader open; any other extraction failure records "NO".
                    if (resultConversion.ResultCode != DPUruNet.Constants.ResultCode.DP_TOO_SMALL_AREA)
                    {
                        //make serial response
                        System.IO.File.WriteAllText(dir + "huella.rsp", "NO");
                        verify = false;
                    }
                    throw new Exception(resultConversion.ResultCode.ToString());
                }
                secondFinger = resultConversion.Data;

                // Compares the stored template (view 0) with the live one (view 0); the resulting
                // score is lower for closer fingers.
                DPUruNet.CompareResult compareResult = DPUruNet.Comparison.Compare(firstFinger, 0, secondFinger, 0);
                if (compareResult.ResultCode != DPUruNet.Constants.ResultCode.DP_SUCCESS)
                {
                    throw new Exception(compareResult.ResultCode.ToString());
                }
                // The integer division gives 2147483647 / 100000 = 21474, so a score of 21473
                // counts as a match and 21474 does not.
                if (compareResult.Score < (PROBABILITY_ONE / 100000))
                {
                    System.IO.File.WriteAllText(dir + "huella.rsp", "OK");
                    verify = true;
                }
                else
                {
                    System.IO.File.WriteAllText(dir + "huella.rsp", "NO");
                    verify = false;
                }



                // Dispose of reader handle and dialog.
                if (_reader != null)
                {
                    // The reader is released only after a verdict has been written; both match and
                    // no match reach this point.
                    _reader.CancelCapture();
                    _reader.Dispose();
                    _reader = null;
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Collects the per-capture templates until four are available for CreateEnrollmentFmd.
        /// </summary>
        private List<DPUruNet.Fmd> preenrollmentFmds;
        /// <summary>
        /// Counts accepted captures; count.txt mirrors it after each one.
        /// </summary>
        private int count = 0;

        /// <summary>
        /// Each good capture is converted and stored; from the fourth one on, an enrollment
        /// template is attempted.
        /// </summary>
        public void OnCapturedEnroll(DPUruNet.CaptureResult captureResult)
        {
            try
            {
                // Check capture quality and throw an error if bad.
                if (!CheckCaptureResult(captureResult)) return;

                DPUruNet.DataResult<DPUruNet.Fmd> resultConversion = DPUruNet.FeatureExtraction.CreateFmdFromFid(captureResult.Data, DPUruNet.Constants.Formats.Fmd.ANSI);


                foreach (DPUruNet.Fid.Fiv fiv in captureResult.Data.Views)
                {
                    CreateBitmap(fiv.RawImage, fiv.Width, fiv.Height).Dispose();
                }

                // A failed conversion still saves huella.bmp but adds nothing and leaves count
                // unchanged.
                if (resultConversion.ResultCode != DPUruNet.Constants.ResultCode.DP_SUCCESS)
                {
                    throw new Exception(resultConversion.ResultCode.ToString());
                }
                
                preenrollmentFmds.Add(resultConversion.Data);
                count++;




                
                // See if we have all the preenrollment fmds needed to enroll.
                if (count >= 4)
                {
                    // Any result other than success or DP_ENROLLMENT_INVALID_SET keeps the list
                    // and the count. For example, a failure at count 4 writes "4" to count.txt,
                    // and the next good capture retries with five templates.
                    DPUruNet.DataResult<DPUruNet.Fmd> resultEnrollment = DPUruNet.Enrollment.CreateEnrollmentFmd(DPUruNet.Constants.Formats.Fmd.ANSI, preenrollmentFmds);

                    // Check that the enrollment creation succeeded.
                    if (resultEnrollment.ResultCode == DPUruNet.Constants.ResultCode.DP_SUCCESS)
                    {
                        //Guardar los valores de enrollment-data(metodos) en un archivo.xml
                        preenrollmentFmds.Clear();
                        // The reset runs before the file writes, so the next StartEnrollment
                        // begins from zero even if a write throws.
                        count = 0;
                        // Serialize Xml - Write it to a file
                        HuellaXml = DPUruNet.Fmd.SerializeXml(resultEnrollment.Data);
                        System.IO.File.WriteAllText(dir + "huella.xml", HuellaXml);

                        //Guardar en count.txt el numero de capturas
                        System.IO.File.WriteAllText("count.txt", "4");

                        // Dispose of reader handle and dialog.
                        _reader.CancelCapture();
                        // The reader is released here, so the CloseCapture call after the dialog
                        // in Enrollment finds a null field and does nothing.
                        _reader.Dispose();
                        _reader = null;
                        return;
                    }
                    else
                    {
                        // An invalid set discards all four captures and writes "4" to count.txt,
                        // the same count written after a success.
                        if (resultEnrollment.ResultCode == DPUruNet.Constants.ResultCode.DP_ENROLLMENT_INVALID_SET)
                        {
                            System.IO.File.WriteAllText("error.txt", "Matriculado fallo, intentar de nuevo.");
                            preenrollmentFmds.Clear();
                            count = 0;
                            System.IO.File.WriteAllText("count.txt", "4");
                            // Dispose of reader handle and dialog.
                            _reader.CancelCapture();
                            _reader.Dispose();
                            _reader = null;

                            return;
                        }
                    }
                }

                // Guardar el numero de capturas actuales en count.txt
                System.IO.File.WriteAllText("count.txt", count.ToString());
            }
            catch (Exception)
            {
            }
        }


        public bool OpenReader()
        {
            // Cooperative priority lets other applications share the device. With no reader or a
            // failed open this returns false, and the callers start no capture.
            if (_reader == null || _reader.Open(DPUruNet.Constants.CapturePriority.DP_PRIORITY_COOPERATIVE) != DPUruNet.Constants.ResultCode.DP_SUCCESS)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The handler is added before the capture starts, so the first result cannot arrive with
        /// no subscriber; it stays attached even when CaptureFingerAsync returns false.
        /// </summary>
        public bool StartCaptureAsync(DPUruNet.Reader.CaptureCallback captureCallback)
        {
            // Activate capture handler
            _reader.On_Captured += captureCallback;

            // Call capture
            if (!CaptureFingerAsync())
                return false;

            return true;
        }


        // Check the devices status & prepare it for capture.
        public void GetStatus()
        {
            // GetStatus both refreshes and reports the status; a failed query throws before the
            // Status property is read.
            DPUruNet.Constants.ResultCode result = DPUruNet.Constants.ResultCode.DP_FAILURE;

            if ((result = _reader.GetStatus()) != DPUruNet.Constants.ResultCode.DP_SUCCESS)
            {
                throw new System.Exception("" + result);
            }

            if (_reader.Status.Status == DPUruNet.Constants.ReaderStatuses.DP_STATUS_BUSY)
            {
                // A busy reader gets one 50 ms pause, and the method returns without checking the
                // status again.
                System.Threading.Thread.Sleep(50);
            }
            else if (_reader.Status.Status == DPUruNet.Constants.ReaderStatuses.DP_STATUS_NEED_CALIBRATION)
            {
                // Calibration is requested, and the capture then proceeds without a second status
                // check.
                _reader.Calibrate();
            }
            else if (_reader.Status.Status != DPUruNet.Constants.ReaderStatuses.DP_STATUS_READY)
            {
                throw new System.Exception("Reader Status - " + _reader.Status.Status);
            }
        }

        // Check quality of the resulting capture.
        public bool CheckCaptureResult(DPUruNet.CaptureResult captureResult)
        {
            // Returns true for a successful capture with data. It throws on a failed result code
            // or on a bad quality without data. It returns false only when there is no data, the
            // code is success and the quality is cancelled, and the callers then return quietly.
            if (captureResult.Data == null || captureResult.ResultCode != DPUruNet.Constants.ResultCode.DP_SUCCESS)
            {
                // Send message if capture failed.
                if (captureResult.ResultCode != DPUruNet.Constants.ResultCode.DP_SUCCESS)
                {
                    throw new Exception(captureResult.ResultCode.ToString());
                }

                // Send message if the capture was not canceled
                if (captureResult.Quality != DPUruNet.Constants.CaptureQuality.DP_QUALITY_CANCELED)
                {
                    throw new Exception("Quality - " + captureResult.Quality);
                }

                return false;
            }
            return true;
        }

        // Capture fingerprint
        public bool CaptureFingerAsync()
        {
            // Status and capture errors are turned into a false return value; the capture uses the
            // device's first listed resolution.
            try
            {
                GetStatus();
                DPUruNet.Constants.ResultCode captureResult = _reader.CaptureAsync(DPUruNet.Constants.Formats.Fid.ANSI, DPUruNet.Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, _reader.Capabilities.Resolutions[0]);
                if (captureResult != DPUruNet.Constants.ResultCode.DP_SUCCESS)
                {
                    throw new System.Exception("" + captureResult);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the same disposal as CloseCapture, but inside a Tracer scope named for the
        /// call.
        /// </summary>
        public void CancelCaptureAndCloseReader(DPUruNet.Reader.CaptureCallback captureCallback)
        {
            using (DPUruNet.Tracer tracer = new DPUruNet.Tracer("Form_Main::CancelCaptureAndCloseReader"))
            {
                // Dispose of reader handle.
                if (_reader != null)
                {
                    _reader.CancelCapture();
                    _reader.Dispose();
                    _reader = null;
                }
            }
        }

        /// <summary>
        /// The null check makes a second call do nothing once the reader has been released.
        /// </summary>
        public void CloseCapture()
        {
            // Dispose of reader handle.
            if (_reader != null)
            {
                _reader.CancelCapture();
                _reader.Dispose();
                _reader = null;
            }
        }

        /// <summary>
        /// Converts 8-bit grayscale to 24-bit RGB and expects bytes.Length to equal width * height,
        /// since the copy reads width * 3 bytes for each row.
        /// </summary>
        public System.Drawing.Bitmap CreateBitmap(byte[] bytes, int width, int height)
        {
            // Each source byte is written into all three channels, so 0x80 becomes 0x80 0x80 0x80,
            // a gray pixel whatever the channel order.
            byte[] rgbBytes = new byte[bytes.Length * 3];

            for (int i = 0; i <= (bytes.Length - 1); i++)
            {
                rgbBytes[(i * 3)] = bytes[i];
                rgbBytes[(i * 3) + 1] = bytes[i];
                rgbBytes[(i * 3) + 2] = bytes[i];
            }
            //Para poder guardar la imagen en Bitmap
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            // The copy goes row by row because Stride can include padding to a multiple of 4: a
            // width of 357 gives 1071 data bytes per row but a stride of 1072.
            for (int i = 0; i <= (bmp.Height - 1); i++)
            {
                IntPtr p = new IntPtr(data.Scan0.ToInt64() + (data.Stride * i));
                System.Runtime.InteropServices.Marshal.Copy(rgbBytes, (i * bmp.Width * 3), p, (bmp.Width * 3));
            }

            // The bits must be unlocked before Save, which needs the bitmap to be released from
            // the lock.
            bmp.UnlockBits(data);
            // The bitmap is saved to disk and also returned to the caller, which disposes it.
            bmp.Save(dir+ "huella.bmp", ImageFormat.Bmp);

            return bmp;
        }
    }
}
