// Stand-in for ScreenRecorderLib (see Recorder.cs): the sources and options MainForm sets.
using System;
using System.Collections.Generic;

namespace ScreenRecorderLib
{
    /// <summary>
    /// Plain data holders shaped like ScreenRecorderLib's option, source, result and event types,
    /// which the caller fills and the recorder reads. Each enum here holds a single member, where
    /// the library's enums offer several choices, such as RecorderMode, AudioBitrate and
    /// H264Profile. The Recordable, size and event-argument types have internal setters, so only
    /// this assembly fills them, and no setter here checks its value.
    /// </summary>
    public enum RecorderApi { DesktopDuplication }
    public enum RecorderMode { Video }
    public enum RecorderStatus { Recording }
    public enum AudioChannels { Stereo }
    public enum AudioBitrate { bitrate_192kbps }
    public enum H264BitrateControlMode { UnconstrainedVBR }
    public enum H264Profile { High }
    public enum H265BitrateControlMode { CBR }
    public enum H265Profile { Main }

    public abstract class RecordingSourceBase
    {
        public bool IsCursorCaptureEnabled { get; set; }
    }

    /// <summary>
    /// A screen of the X display, named as Screen.AllScreens names it.
    /// </summary>
    public class DisplayRecordingSource : RecordingSourceBase
    {
        public DisplayRecordingSource(string deviceName) { DeviceName = deviceName; }
        public string DeviceName { get; }
        public RecorderApi RecorderApi { get; set; }
    }

    /// <summary>
    /// A top-level X window, by its window id.
    /// </summary>
    public class WindowRecordingSource : RecordingSourceBase
    {
        public WindowRecordingSource(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; }
    }

    public class RecordableDisplay
    {
        public string DeviceName { get; internal set; }
        public string FriendlyName { get; internal set; }
    }

    public class RecordableWindow
    {
        public IntPtr Handle { get; internal set; }
        public string Title { get; internal set; }
        public int Pid { get; internal set; }
    }

    public class ScreenSize
    {
        public double Width { get; internal set; }
        public double Height { get; internal set; }
    }

    public class OutputDimensions
    {
        public ScreenSize CombinedOutputSize { get; internal set; }
    }

    public class LoopbackAudioSource
    {
        /// <summary>
        /// The default output's sound, which PulseAudio offers as its monitor source.
        /// </summary>
        public static readonly LoopbackAudioSource Default = new LoopbackAudioSource();
    }

    public class RecorderOptions
    {
        public SourceOptions SourceOptions { get; set; }
        public OutputOptions OutputOptions { get; set; }
        public AudioOptions AudioOptions { get; set; }
        public MouseOptions MouseOptions { get; set; }
        public VideoEncoderOptions VideoEncoderOptions { get; set; }
    }

    public class SourceOptions
    {
        public List<RecordingSourceBase> RecordingSources { get; set; }
    }

    public class OutputOptions
    {
        public RecorderMode RecorderMode { get; set; }
    }

    public class AudioOptions
    {
        public bool IsAudioEnabled { get; set; }
        public AudioChannels Channels { get; set; }
        public AudioBitrate Bitrate { get; set; }
        public List<LoopbackAudioSource> AudioSources { get; } = new List<LoopbackAudioSource>();
    }

    public class MouseOptions
    {
        public bool IsMousePointerEnabled { get; set; }
        public bool IsMouseClicksDetected { get; set; }
    }

    /// <summary>
    /// Quality, IsHardwareEncodingEnabled and IsThrottlingDisabled have no effect here: ffmpeg
    /// encodes in software at the bitrate given.
    /// </summary>
    public class VideoEncoderOptions
    {
        public IVideoEncoder Encoder { get; set; }
        public int Framerate { get; set; }
        public int Bitrate { get; set; }
        public int Quality { get; set; }
        public bool IsHardwareEncodingEnabled { get; set; }
        public bool IsFixedFramerate { get; set; }
        public bool IsMp4FastStartEnabled { get; set; }
        public bool IsFragmentedMp4Enabled { get; set; }
        public bool IsThrottlingDisabled { get; set; }
    }

    public interface IVideoEncoder
    {
    }

    public class H264VideoEncoder : IVideoEncoder
    {
        public H264BitrateControlMode BitrateMode { get; set; }
        public H264Profile EncoderProfile { get; set; }
    }

    public class H265VideoEncoder : IVideoEncoder
    {
        public H265BitrateControlMode BitrateMode { get; set; }
        public H265Profile EncoderProfile { get; set; }
    }

    public class RecordingStatusEventArgs : EventArgs
    {
        public RecorderStatus Status { get; internal set; }
    }

    public class RecordingCompleteEventArgs : EventArgs
    {
        public string FilePath { get; internal set; }
    }

    public class RecordingFailedEventArgs : EventArgs
    {
        public string Error { get; internal set; }
    }
}
