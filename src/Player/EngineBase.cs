using System;
using System.Runtime.InteropServices;

/**
 * The engine is responsible for all multimedia core functionalities.
 */
namespace Player
{

    /// <summary>
    /// Wraps one native engine handle and mirrors every configuration value in managed settings, so
    /// getters return the value last set without asking the native side.
    /// </summary>
    public class EngineBase
    {
        /// <summary>
        /// The callback delegates use StdCall while the imported functions use Cdecl; each
        /// delegate's convention must match how the native side invokes it, or the stack is left
        /// unbalanced.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ssdkengine_error_occurred(uint error);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ssdkengine_media_started();

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ssdkengine_media_progressed(ulong currentTimeUs, ulong durationUs);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ssdkengine_media_finished();

        private IntPtr m_Handle;
        private EngineState m_State;
        private EngineSettings m_Settings;
        // The delegates last handed to native code, kept apart from the public fields, which a
        // caller may reassign while native code can still call the ones given at Start.
        private Delegate[] m_Callbacks;

        public EngineMode Mode;
        /// <summary>
        /// These delegates are handed to native code only inside Start; assigning them after Start
        /// has no effect until Start runs again from a non-started state.
        /// </summary>
        public ssdkengine_error_occurred OnErrorOccurred;
        public ssdkengine_media_started OnMediaStarted;
        public ssdkengine_media_progressed OnMediaProgressed;
        public ssdkengine_media_finished OnMediaFinished;

        // Create the multimedia engine to host all core functionalities.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_create", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ssdk_engine_create();

        // Destroy the multimedia engine to release all allocated resources.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_destroy(IntPtr engine);

        // Start the multimedia engine to process audio, video, IMU, GPS inputs and outputs.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_start", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_start(IntPtr engine);

        // Pause the multimedia engine to mute and deactivate all audio, video, IMU and GPS pipelines.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_pause", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_pause(IntPtr engine);

        // Stop the multimedia engine.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_stop", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_stop(IntPtr engine);

        // Seek the multimedia engine to an arbitrary playback time.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_seek", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_seek(IntPtr engine, ulong time_us);

        // Checks whether the input can be decoded.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_can_decode", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_can_decode(IntPtr engine);

        // Checks whether the output can be encoded.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_can_encode", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_can_encode(IntPtr engine);

        // Apply the given configuration.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_apply_config", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_apply_config(IntPtr engine);

        // Setup multimedia engine configuration mode.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_mode", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_mode(IntPtr engine, EngineMode mode);

        // Setup multimedia engine configuration features.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_features", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_features(IntPtr engine, UInt32 flags);

        // Setup multimedia engine configuration stabilization.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_stabilization", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_stabilization(IntPtr engine, UInt32 flags);

        // Setup multimedia engine configuration time range.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_timerange", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_timerange(IntPtr engine, UInt32 start_us, UInt32 stop_us);

        // Setup multimedia engine configuration input file path.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_input_filepath", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ssdk_engine_set_config_input_filepath(IntPtr engine, [MarshalAs(UnmanagedType.LPWStr)] string filepath);

        // Setup multimedia engine configuration target view.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_target_view", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_target_view(IntPtr engine, IntPtr view);

        // Setup multimedia engine configuration target file path.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_target_filepath", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_target_filepath(IntPtr engine, [MarshalAs(UnmanagedType.LPWStr)] string filepath);

        // Setup multimedia engine configuration target codec.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_target_codec", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_target_codec(IntPtr engine, Codec codec);

        // Setup multimedia engine configuration target audio.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_target_audio", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_target_audio(IntPtr engine, Audio audio);

        // Setup multimedia engine configuration target resolution.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_target_resolution", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_target_resolution(IntPtr engine, uint width, uint height);

        // Setup multimedia engine error occurred callback.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_error_occurred_callback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_error_occurred_callback(IntPtr engine, ssdkengine_error_occurred callback);

        // Setup multimedia engine media started callback.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_media_started_callback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_media_started_callback(IntPtr engine, ssdkengine_media_started callback);

        // Setup multimedia engine media progressed callback.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_media_progressed_callback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_media_progressed_callback(IntPtr engine, ssdkengine_media_progressed callback);

        // Setup multimedia engine media finished callback.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_engine_set_config_media_finished_callback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_engine_set_config_media_finished_callback(IntPtr engine, ssdkengine_media_finished callback);

        // Create a file descriptor of the input file path.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_file_descriptor_create", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr ssdk_file_descriptor_create(IntPtr engine);

        // Destroy the file descriptor of the input file path.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_file_descriptor_destroy", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ssdk_file_descriptor_destroy(IntPtr handle);

        // Get the byte size of the media from the file descriptor handle.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_file_descriptor_get_size", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong ssdk_file_descriptor_get_size(IntPtr handle);

        // Get the framerate numerator of the media from the file descriptor handle.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_file_descriptor_get_framerate_numerator", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 ssdk_file_descriptor_get_framerate_numerator(IntPtr handle);

        // Get the framerate denominator of the media from the file descriptor handle.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_file_descriptor_get_framerate_denominator", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 ssdk_file_descriptor_get_framerate_denominator(IntPtr handle);

        // Get the duration of the media from the file descriptor handle.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_file_descriptor_get_duration", CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong ssdk_file_descriptor_get_duration(IntPtr handle);

        // Get the capabalities of the media from the file descriptor handle.
        [DllImport("libssdk-bridge.dll", EntryPoint = "ssdk_file_descriptor_get_capabalities", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 ssdk_file_descriptor_get_capabalities(IntPtr handle);

        public string InputFilePath
        {
            get
            {
                return m_Settings.InputFilePath;
            }
            set
            {
                m_Settings.InputFilePath = value;
                ssdk_engine_set_config_input_filepath(m_Handle, value);
            }
        }

        /// <summary>
        /// Start and stop are passed as 32-bit microseconds, so the range cannot exceed about 4295
        /// seconds (roughly 71.6 minutes), although durations and seeks use 64-bit values.
        /// </summary>
        public uint StartTimeUs
        {
            get
            {
                return m_Settings.StartTimeUs;
            }
            set
            {
                m_Settings.StartTimeUs = value;
                // The native call always takes both ends, so setting the start resends the stored
                // stop (zero until it is set).
                ssdk_engine_set_config_timerange(m_Handle, value, StopTimeUs);
            }
        }

        public uint StopTimeUs
        {
            get
            {
                return m_Settings.StopTimeUs;
            }
            set
            {
                m_Settings.StopTimeUs = value;
                ssdk_engine_set_config_timerange(m_Handle, StartTimeUs, value);
            }
        }

        public uint FeatureFlags
        {
            get
            {
                return m_Settings.FeatureFlags;
            }
            set
            {
                m_Settings.FeatureFlags = value;
                ssdk_engine_set_config_features(m_Handle, value);
            }
        }

        /// <summary>
        /// Only stabilization is reapplied to a running or paused engine; the other setters only
        /// store their value until the next apply.
        /// </summary>
        public uint StabilizationFlags
        {
            get
            {
                return m_Settings.StabilizationFlags;
            }
            set
            {
                m_Settings.StabilizationFlags = value;
                ssdk_engine_set_config_stabilization(m_Handle, value);

                // When stopped, the new flags are simply kept and take effect on the next start.
                if (m_State != EngineState.STOPPED)
                {
                    ssdk_engine_apply_config(m_Handle);
                }
            }
        }

        public IntPtr OutputView
        {
            get
            {
                return m_Settings.OutputView;
            }
            set
            {
                m_Settings.OutputView = value;
                ssdk_engine_set_config_target_view(m_Handle, value);
            }
        }

        public string OutputFilePath
        {
            get
            {
                return m_Settings.OutputFilePath;
            }
            set
            {
                m_Settings.OutputFilePath = value;
                ssdk_engine_set_config_target_filepath(m_Handle, value);
            }
        }

        public Codec OutputCodec
        {
            get
            {
                return m_Settings.OutputCodec;
            }
            set
            {
                m_Settings.OutputCodec = value;
                ssdk_engine_set_config_target_codec(m_Handle, value);
            }
        }

        public Audio OutputAudio
        {
            get
            {
                return m_Settings.OutputAudio;
            }
            set
            {
                m_Settings.OutputAudio = value;
                ssdk_engine_set_config_target_audio(m_Handle, value);
            }
        }

        public uint OutputWidth
        {
            get { return m_Settings.OutputWidth; }
            set
            {
                m_Settings.OutputWidth = value;
                // Width and height are sent as a pair, so the first of the two setters sends the
                // other dimension's previous value (zero on a fresh instance).
                ssdk_engine_set_config_target_resolution(m_Handle, value, OutputHeight);
            }
        }

        public uint OutputHeight
        {
            get { return m_Settings.OutputHeight; }
            set
            {
                m_Settings.OutputHeight = value;
                ssdk_engine_set_config_target_resolution(m_Handle, OutputWidth, value);
            }
        }

        /// <summary>
        /// The native handle is created here and owned by this instance until Release.
        /// </summary>
        public EngineBase()
        {
            m_Settings = new EngineSettings();
            m_Handle = ssdk_engine_create();
            m_State = EngineState.STOPPED;
        }

        /// <summary>
        /// The finalizer can run on the finalizer thread while native callbacks are still
        /// registered; calling Release explicitly controls when the engine is stopped and
        /// destroyed.
        /// </summary>
        ~EngineBase()
        {
            Release();
        }

        /// <summary>
        /// Clearing the handle after destruction makes repeated calls, including the one from the
        /// finalizer, do nothing.
        /// </summary>
        public virtual void Release()
        {
            if (m_Handle != IntPtr.Zero)
            {
                // Stopping before destroying ensures the pipelines are shut down while the handle
                // is still valid.
                Stop();
                ssdk_engine_destroy(m_Handle);
                m_Handle = IntPtr.Zero;
            }
        }

        public virtual bool Start()
        {
            // Calling Start again while started does not re-register callbacks or reapply the
            // mode.
            if (m_State == EngineState.STARTED)
            {
                return true;
            }

            ssdk_engine_set_config_mode(m_Handle, Mode);
            // The native side keeps function pointers built from these delegates; the delegate
            // objects must stay referenced (here by m_Callbacks) or the garbage collector may
            // reclaim them while native code can still call them.
            m_Callbacks = new Delegate[] { OnErrorOccurred, OnMediaStarted, OnMediaProgressed, OnMediaFinished };
            ssdk_engine_set_config_error_occurred_callback(m_Handle, OnErrorOccurred);
            ssdk_engine_set_config_media_started_callback(m_Handle, OnMediaStarted);
            ssdk_engine_set_config_media_progressed_callback(m_Handle, OnMediaProgressed);
            ssdk_engine_set_config_media_finished_callback(m_Handle, OnMediaFinished);

            // A negative result means failure; the state then remains STOPPED or PAUSED.
            if (ssdk_engine_start(m_Handle) < 0)
            {
                return false;
            }

            m_State = EngineState.STARTED;
            return true;
        }

        public virtual void Pause()
        {
            if (m_State == EngineState.PAUSED)
            {
                return;
            }

            // On a negative result the state is left unchanged and the caller is not told.
            if (ssdk_engine_pause(m_Handle) < 0)
            {
                return;
            }

            m_State = EngineState.PAUSED;
        }

        public virtual void Stop()
        {
            if (m_State == EngineState.STOPPED)
            {
                return;
            }

            // The result is ignored, so the state becomes STOPPED even if the native stop fails.
            ssdk_engine_stop(m_Handle);

            m_State = EngineState.STOPPED;
        }

        public virtual bool Seek(UInt64 timeUs)
        {
            if (ssdk_engine_seek(m_Handle, timeUs) < 0)
            {
                return false;
            }

            return true;
        }

        public virtual EngineState GetState()
        {
            return m_State;
        }

        /// <summary>
        /// Each call opens and destroys its own native descriptor and returns a plain copy of its
        /// values; no native resources are kept.
        /// </summary>
        public virtual FileDescriptor GetInputDescriptor()
        {
            FileDescriptor ret = new FileDescriptor();

            IntPtr fd = ssdk_file_descriptor_create(m_Handle);
            ret.Size = ssdk_file_descriptor_get_size(fd);
            ret.FramerateNumerator = ssdk_file_descriptor_get_framerate_numerator(fd);
            // Frame rate is the ratio of the two values, e.g. 30000/1001 is about 29.97 frames per
            // second.
            ret.FramerateDenominator = ssdk_file_descriptor_get_framerate_denominator(fd);
            ret.DurationUs = ssdk_file_descriptor_get_duration(fd);
            ret.Capabalities = ssdk_file_descriptor_get_capabalities(fd);

            ssdk_file_descriptor_destroy(fd);

            return ret;
        }

        // Checks whether the output can be encoded.
        public virtual bool CanEncode()
        {
            if (ssdk_engine_can_encode(m_Handle) < 0)
                return false;

            return true;
        }
    }

}
