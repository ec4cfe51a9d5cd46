// Stand-in for ScreenRecorderLib, the Windows-only capture library that NuGet does not serve.
// It keeps only the members MainForm calls, and does the capture and encoding with ffmpeg:
// x11grab of a screen or window of $DISPLAY, and the PulseAudio monitor of the default output
// for the computer's sound.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ScreenRecorderLib
{
    public class Recorder : IDisposable
    {
        private readonly RecorderOptions options;
        private Process ffmpeg;

        private Recorder(RecorderOptions options)
        {
            this.options = options;
        }

        public event EventHandler<RecordingStatusEventArgs> OnStatusChanged;
        public event EventHandler<RecordingCompleteEventArgs> OnRecordingComplete;
        public event EventHandler<RecordingFailedEventArgs> OnRecordingFailed;

        public static List<RecordableDisplay> GetDisplays()
        {
            return Screen.AllScreens.Select((screen, index) => new RecordableDisplay { DeviceName = screen.DeviceName, FriendlyName = "屏幕 " + (index + 1) }).ToList();
        }

        public static List<RecordableWindow> GetWindows()
        {
            return X11.Windows();
        }

        /// <summary>
        /// The bounding box of the sources, in pixels.
        /// </summary>
        public static OutputDimensions GetOutputDimensionsForRecordingSources(IEnumerable<RecordingSourceBase> sources)
        {
            Rectangle box = sources.Select(Bounds).Aggregate(Rectangle.Union);
            return new OutputDimensions { CombinedOutputSize = new ScreenSize { Width = box.Width, Height = box.Height } };
        }

        public static Recorder CreateRecorder(RecorderOptions options)
        {
            return new Recorder(options);
        }

        /// <summary>
        /// X11 has no way to leave a window out of the captured picture; the call is accepted and
        /// does nothing.
        /// </summary>
        public static void SetExcludeFromCapture(IntPtr handle, bool exclude)
        {
        }

        /// <summary>
        /// Starts ffmpeg. Recording is raised once it captures; its exit raises complete or failed.
        /// </summary>
        public void Record(string path)
        {
            ffmpeg = new Process { StartInfo = new ProcessStartInfo("ffmpeg", Arguments(path)) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true } };
            ffmpeg.Start();
            var process = ffmpeg;
            new Thread(() => Watch(process, path)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Asks ffmpeg to finish the file, as typing q does.
        /// </summary>
        public void Stop()
        {
            ffmpeg?.StandardInput.Write("q");
            ffmpeg?.StandardInput.Flush();
        }

        /// <summary>
        /// Ends an ffmpeg that is still running.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (ffmpeg != null && !ffmpeg.HasExited)
                {
                    ffmpeg.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static Rectangle Bounds(RecordingSourceBase source)
        {
            if (source is WindowRecordingSource window)
            {
                ScreenSize size = X11.Size(window.Handle);
                return new Rectangle(0, 0, (int)size.Width, (int)size.Height);
            }
            string name = ((DisplayRecordingSource)source).DeviceName;
            return Screen.AllScreens.First(screen => screen.DeviceName == name).Bounds;
        }

        private string Arguments(string path)
        {
            RecordingSourceBase source = options.SourceOptions.RecordingSources.First();
            VideoEncoderOptions video = options.VideoEncoderOptions;
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            string input;
            if (source is WindowRecordingSource window)
            {
                input = "-window_id " + window.Handle + " -i " + display;
            }
            else
            {
                Rectangle box = Bounds(source);
                input = string.Format("-video_size {0}x{1} -i {2}+{3},{4}", box.Width, box.Height, display, box.X, box.Y);
            }
            string args = string.Format("-hide_banner -nostats -y -f x11grab -framerate {0} -draw_mouse {1} {2}", video.Framerate, source.IsCursorCaptureEnabled ? 1 : 0, input);
            bool sound = options.AudioOptions.IsAudioEnabled && options.AudioOptions.AudioSources.Contains(LoopbackAudioSource.Default);
            if (sound)
            {
                args += " -f pulse -i @DEFAULT_MONITOR@";
            }
            // yuv420p needs even sides, so an odd-sized window loses its last row or column.
            args += " -vf crop=trunc(iw/2)*2:trunc(ih/2)*2,format=yuv420p -preset superfast";
            if (video.Encoder is H265VideoEncoder)
            {
                args += string.Format(" -c:v libx265 -profile:v main -tag:v hvc1 -b:v {0} -maxrate {0} -minrate {0} -bufsize {0}", video.Bitrate);
            }
            else
            {
                args += string.Format(" -c:v libx264 -profile:v high -b:v {0}", video.Bitrate);
            }
            if (sound)
            {
                args += " -c:a aac -ac 2 -b:a 192k";
            }
            if (video.IsMp4FastStartEnabled)
            {
                args += " -movflags +faststart";
            }
            return args + " \"" + path + "\"";
        }

        private void Watch(Process process, string path)
        {
            string last = "";
            string line;
            while ((line = process.StandardError.ReadLine()) != null)
            {
                if (line.StartsWith("Press [q]"))
                {
                    OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs { Status = RecorderStatus.Recording });
                }
                else if (line.Trim().Length > 0)
                {
                    last = line.Trim();
                }
            }
            process.WaitForExit();
            if (process.ExitCode == 0)
            {
                OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs { FilePath = path });
            }
            else
            {
                OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs { Error = last });
            }
        }
    }
}
