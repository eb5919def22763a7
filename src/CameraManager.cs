/*
 * Captures still images from network cameras tied to the configured cribs and stores them as JPEG
 * records, deleting the oldest once a count limit is passed. One shared instance holds a per-crib
 * timer table and a 15-second inactivity timer. Starting capture gives each crib with camera
 * settings a timer that fetches an image at once and then at each configured interval. Each start
 * restarts the inactivity timer. When it fires with no current employee, every crib's capture is
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Drawing;
using ValviVik.ATR.Data;
using ValviVik.CribMaster.Data;
using Csla.WORMapper;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Timers;
using log4net;
using BinaryImage = ValviVik.ATR.Data.BinaryImage;

namespace ValviVik.ATR.BOL
{
    public class CameraManager
    {
        // Single Instance Creator pattern
        private class Creator
        {
            /// <summary>
            /// The nested class defers building the instance until Global is first read.
            /// </summary>
            internal static readonly CameraManager _instance = new CameraManager();
        }
        /// <summary>
        /// A System.Timers.Timer repeats by default, so it keeps firing every 15000 ms until Stop
        /// is called.
        /// </summary>
        private System.Timers.Timer recTimeout = new System.Timers.Timer(15000);

        // Singleton
        private CameraManager()
        {
            recTimeout.Elapsed += new ElapsedEventHandler(recTimeout_Elapsed);
        }
        public static CameraManager Global
        {
            get
            {
                return CameraManager.Creator._instance;
            }
        }

        /// <summary>
        /// While an employee is set, capture goes on and the countdown restarts. Once the employee
        /// is null or empty, all crib timers are torn down.
        /// </summary>
        void recTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            // if the CurrentEmployee is active, then restart the timer instead.
            
            if (ATRLiteManager.Global.CurrentEmployee != null && !String.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
                ResetRecordingTimer();
            else
                StopImageCapture();
        }
        private void ResetRecordingTimer()
        {
            // Stopping before setting Interval and starting again makes the full 15 seconds count
            // from now, not from the earlier start.
            recTimeout.Stop();
            recTimeout.Interval = 15000;
            recTimeout.Start();

        }
        public void StartImageCapture(string imageName)
        {
            // Does nothing when CaptureImages is off. Each MyCribs entry must parse as an integer,
            // or Int32.Parse throws.
            if (!Properties.Settings.Default.CaptureImages)
                return;
            if (Properties.Settings.Default.MyCribs != null)
                foreach (string cribnum in Properties.Settings.Default.MyCribs)
                    StartImageCapture(Int32.Parse(cribnum), imageName);
        }

        public void StopImageCapture()
        {
            List<Int32> cribs;
            // The keys are copied under the lock and stopped afterwards, because
            // StopImageCapture(crib) removes entries, and removing from a dictionary during
            // enumeration would throw.
            lock (_timerTableSync)
                cribs = new List<Int32>(_timers.Keys);
            foreach (int crib in cribs)
            {
                StopImageCapture(crib);
            }
        }

        // Purge over limit
        private void PurgeOverLimit(int limit)
        {
            // Only records of the Images source type are counted and purged. For example, a total
            // of 105 with a limit of 100 gives purgecount 5, and the loop takes the first record
            // by DateCreated five times.
            int total = BinaryImage.Count("ImageSourceType = {0}", (int)BinaryImage.ImageSourceTypes.Images);
            if (total > limit)
            {
                int purgecount = total - limit;
                for (int i = 0; i < purgecount; i++)
                {
                    BinaryImage bi = BinaryImage.GetFirst("ImageSourceType = {0}", "DateCreated", (int)BinaryImage.ImageSourceTypes.Images);
                    // Delete alone does not remove the record here. The following Save persists
                    // the deletion before the next GetFirst call.
                    bi.Delete();
                    bi.Save();
                }
            }
        }

        /// <summary>
        /// Maps crib number to its capture timer. It is only read or changed while holding
        /// _timerTableSync.
        /// </summary>
        private Dictionary<Int32, System.Threading.Timer> _timers = new Dictionary<int, System.Threading.Timer>();
        public object _timerTableSync = new object();

        public void StartImageCapture(Int32 crib, string imageName)
        {
            // Runs on every call, even when the crib is already capturing, so repeated starts keep
            // the inactivity timeout alive.
            ResetRecordingTimer();

            lock (_timerTableSync)
            {
                // A crib already in the table is left as is, so each crib has at most one timer.
                // If no camera settings are found, no timer is added, and a later call tries
                // again.
                if (!_timers.ContainsKey(crib))
                {
                    CAMERA cameraInfo = BinaryImage.GetCameraSettings(crib);
                    if (cameraInfo != null)
                    {
                        // Create timer
                        object[] args = { cameraInfo, imageName };
                        // A due time of 0 fires the first capture immediately. The camera and name
                        // travel to the callback in the state array.
                        System.Threading.Timer timer = new System.Threading.Timer(CapturePictureCallback, args, 0, Properties.Settings.Default.ImageCaptureInterval);
                        _timers[crib] = timer;
                    }
                }
            }
        }
        public void StopImageCapture(Int32 crib)
        {
            // Stops the inactivity timer even when only one crib is being stopped.
            recTimeout.Stop();

            lock (_timerTableSync)
            {
                if (_timers.ContainsKey(crib))
                {
                    // Stop timer
                    System.Threading.Timer timer = _timers[crib];
                    if (timer != null)
                    {
                        // Change(-1, -1) disables further callbacks before Dispose.
                        timer.Change(-1, -1);
                        timer.Dispose();
                    }
                    _timers.Remove(crib);
                }
            }
        }

        private void CapturePictureCallback(object state)
        {
            object[] args = state as object[];
            CAMERA cameraInfo = args[0] as CAMERA;
            string imageName = args[1] as string;
            // Runs on a thread-pool thread. CapturePicture catches its own exceptions and logs
            // them.
            CapturePicture(cameraInfo, imageName);
        }

        public void CapturePicture(CAMERA camera, string imageName)
        { 
            if (camera != null)
            {
                try
                {
                    WebRequest req = WebRequest.Create(camera.ImageURL);
                    req.Credentials = new NetworkCredential(camera.UserName, camera.CameraPassword);

                    using (WebResponse response = req.GetResponse())
                    {
                        // The as Bitmap cast yields null for a non-bitmap image, and the null
                        // check then skips saving.
                        using (Image im = Image.FromStream(response.GetResponseStream()) as Bitmap)
                        {
                            if (im != null)
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    im.Save(ms, ImageFormat.Jpeg);
                                    BinaryImage bi = Csla.WORMapper.WORMapperBusinessBase<BinaryImage>.Create();
                                    bi.EmployeeID = ATRLiteManager.Global.CurrentEmployeeOrDefault;
                                    bi.ImageData = ms.ToArray();
                                    bi.ImageSourceType = (int)BinaryImage.ImageSourceTypes.Images;
                                    bi.ImageSize = (int)ms.Length;
                                    bi.DateCreated = LocalDateTimeHelper.CurrentTime;
                                    bi.ImageDescription = camera.CameraID;

                                    // The stored name is "<CameraID> <imageName>.JPG", e.g. camera
                                    // C1 with imageName login gives "C1 login.JPG".
                                    bi.FileName = String.Format("{0} {1}.JPG", camera.CameraID, imageName);
                                    try
                                    {
                                        bi.Save();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed save is logged, but the purge still runs
                                        // afterwards.
                                        ATRLiteManager.Logger.Error(string.Format("Unable to save the image of camera {0}", camera.CameraID), ex);
                                    }
                                    PurgeOverLimit(Properties.Settings.Default.ImageStorageLimit);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Request, download and decode failures are logged per camera and do not stop
                    // the timer.
                    ATRLiteManager.Logger.Error(string.Format("Unable to capture an image from camera {0}", camera.CameraID), ex);
                }
            }
        }

    }
}
