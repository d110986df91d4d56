/*
 * Declares managed entry points into the native media player and into the device OS, together with
 * the flag values those calls take. Every MP_ call except MP_Create takes the player handle as its
 * first argument, which is an IntPtr of the kind MP_Create returns. Callbacks are passed to native
 * code as IntPtr function pointers. The delegate behind such a pointer must stay referenced for as
 * long as native code may call it, or the garbage collector can free it.
 */
using System;
using System.Runtime.InteropServices;

using Alreno.Classes.Media;

namespace Alreno.Classes.Talmedor
{
    /// <summary>
    /// Managed bindings for the media player in TalmedorPlayer.dll and for the OS calls the
    /// program makes (coredll.dll, aygshell.dll).
    /// </summary>
    public class TalmedorPlayerWrapper
    {
        #region Constants

        /// <summary>
        /// POWER_NAME says the device argument of SetPowerRequirement is a device name. POWER_FORCE
        /// is a SetSystemPowerState option that forces the change.
        /// </summary>
        public const uint POWER_NAME = 0x00000001;
        public const uint POWER_FORCE = 0x00001000;

        /// <summary>
        /// These are bit flags for SHFullScreen's state argument and can be ORed together, e.g.
        /// 0x0002 | 0x0008 | 0x0020 = 0x002A hides all three.
        /// </summary>
        public const uint SHFS_HIDETASKBAR = 0x0002;
        public const uint SHFS_HIDESIPBUTTON = 0x0008;
        public const uint SHFS_HIDESTARTICON = 0x0020;

        /// <summary>
        /// With SPI_GETWORKAREA, SystemParametersInfo writes the screen area not covered by the
        /// taskbar into the RECT that value points at.
        /// </summary>
        public const uint SPI_GETWORKAREA = 48;
        public const uint SWP_SHOWWINDOW = 0x0040;

        #endregion

        #region Enums & Delegates

        /// <summary>
        /// Events the player raises through the callback set with MP_SetEventCallback; STOP when a
        /// graph has ended.
        /// </summary>
        public enum TALMEDOR_EVENT : int
        {
            /// <summary>
            /// Compare the evt argument of GetEventCallBack with this value. Other event numbers
            /// have no member here.
            /// </summary>
            STOP = 259
        }

        public enum CEDEVICE_POWER_STATE : int
        {
            /// <summary>
            /// D0 is full power. Passed to SetPowerRequirement, it keeps the named device fully on
            /// until ReleasePowerRequirement receives the returned handle.
            /// </summary>
            D0 = 0
        }

        /// <summary>
        /// This is the signature native code calls. Turn it into a pointer with
        /// Marshal.GetFunctionPointerForDelegate for MP_SetEventCallback, and keep the delegate in
        /// a field.
        /// </summary>
        public delegate void GetEventCallBack(int evt, int p1, int p2);

        #endregion

        #region Player

        [DllImport("TalmedorPlayer.dll")]
        public static extern IntPtr MP_Create();

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_Init(IntPtr mp);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_Delete(IntPtr mp);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_Clean(IntPtr mp);

        /// <summary>
        /// The source filter pulls each frame through getFrame, a TalmedorPlayer.GetFrameCallBack.
        /// </summary>
        [DllImport("TalmedorPlayer.dll")]
        public static extern int CreateTalmedorSourceFilter(ref IntPtr filter, IntPtr getFrame, ref VIDEOINFO videoInfo);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_SetInput_Preview(IntPtr mp, IntPtr videoFilter, string music);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_SetInput(IntPtr mp, IntPtr videoFilter, string outputFile, string music, int quality);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_PlayMedia(IntPtr mp, string music);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_SetEventCallback(IntPtr mp, IntPtr callback);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_StartGraph(IntPtr mp);

        /// <summary>
        /// stopTime -1 stops at once; otherwise it returns once that time (ms) is reached or the
        /// source ends. progress receives the ms reached.
        /// </summary>
        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_StopGraph(IntPtr mp, int stopTime, ref int progress);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_GetProgress(IntPtr mp);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_SetAudioDuration(IntPtr mp, long duration);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_SetWindow(IntPtr mp, IntPtr window, int x, int y, int width, int height);

        [DllImport("TalmedorPlayer.dll")]
        public static extern int MP_SetFullScreen(IntPtr mp, int fullScreen);

        #endregion

        #region OS

        [DllImport("coredll.dll")]
        public static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// The appData bytes are hashed with the device ID, so each application gets its own ID.
        /// deviceIDOuput must be large enough, and the number of bytes written comes back in
        /// pcbDeviceIDOutput.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern int GetDeviceUniqueID(byte[] appData, int cbApplictionData, int dwDeviceIDVersion, byte[] deviceIDOuput, out uint pcbDeviceIDOutput);

        /// <summary>
        /// Hands back the card names (UTF-16, not terminated) and their lengths; both go back
        /// through FreeCardsInfo.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern int FindFlashCards(out IntPtr names, out IntPtr lengths);

        [DllImport("coredll.dll")]
        public static extern void FreeCardsInfo(IntPtr names, IntPtr lengths, IntPtr count);

        [DllImport("coredll.dll")]
        public static extern IntPtr SetPowerRequirement(string device, CEDEVICE_POWER_STATE state, uint flags, IntPtr system, uint systemFlags);

        /// <summary>
        /// Takes the handle SetPowerRequirement returned and ends that requirement.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern uint ReleasePowerRequirement(IntPtr handle);

        [DllImport("coredll.dll")]
        public static extern uint SetSystemPowerState(string systemState, uint stateFlags, uint options);

        /// <summary>
        /// Resets the idle timer only once. To keep the device from suspending during a long show,
        /// it must be called again before each time-out.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern void SystemIdleTimerReset();

        [DllImport("coredll.dll")]
        public static extern int SystemParametersInfo(uint action, uint param, IntPtr value, uint winIni);

        /// <summary>
        /// insertAfter is an int, so a z-order value such as -1 (topmost) can be passed without a
        /// window handle.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern int SetWindowPos(IntPtr window, int insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("aygshell.dll")]
        public static extern int SHFullScreen(IntPtr window, uint state);

        #endregion
    }
}
