using System;
using System.Collections.Generic;
using System.Threading;

using Alreno.Classes.Buffer;
using Alreno.Classes.Media;

namespace Alreno.Classes.Talmedor
{
    /// <summary>
    /// The callbacks the engine calls while it adds media and renders the show. Input frames are
    /// read from the clip's file through MediaFactory; each output frame is queued in the video
    /// buffer for the player, with one release of displaySem per queued frame.
    /// </summary>
    public class TalmedorCallbackFunctions
    {
        #region Enums & Delegates

        /// <summary>
        /// Values of TalmedorStatus besides TalmedorStatus.STARTED and STOPED: Saving while the
        /// show is saved, Stopping when the player screen asks to stop, Stopped once the engine
        /// was told to stop.
        /// </summary>
        public enum TalmedorState
        {
            Started = Talmedor.TalmedorStatus.STARTED,
            Exit = Talmedor.TalmedorStatus.STOPED,
            Saving,
            Stopping,
            Stopped
        }

        public delegate void DisplayFrameEvent(CustomBmp bmp);

        #endregion

        #region Class Members

        public WLibWrapper.CheckStatusCallBack pfnCheckStatus;
        public WLibWrapper.RequestInputCallBack pfnRequestInput;
        public WLibWrapper.GetFrameCallBack pfnGetFrame;
        public WLibWrapper.ReturnFrameCallBack pfnReturnFrame;
        public WLibWrapper.GetOutputFrameCallBack pfnGetOutputFrame;
        public WLibWrapper.DisplayFrameCallBack pfnDisplayFrame;

        public int TalmedorStatus;
        public IntPtr mp = IntPtr.Zero;
        public MVSemaphore displaySem = new MVSemaphore(0, int.MaxValue);
        public DisplayFrameEvent DisplayFrameHandler;

        public static IMediaReader currReader;
        /// <summary>
        /// Display time in ms of the last frame rendered.
        /// </summary>
        public static int finishTime;

        private List<Frame> inputFrames = new List<Frame>();

        #endregion

        public TalmedorCallbackFunctions()
        {
            pfnCheckStatus = new WLibWrapper.CheckStatusCallBack(CheckStatus);
            pfnRequestInput = new WLibWrapper.RequestInputCallBack(RequestInput);
            pfnGetFrame = new WLibWrapper.GetFrameCallBack(GetFrame);
            pfnReturnFrame = new WLibWrapper.ReturnFrameCallBack(ReturnFrame);
            pfnGetOutputFrame = new WLibWrapper.GetOutputFrameCallBack(GetOutputFrame);
            pfnDisplayFrame = new WLibWrapper.DisplayFrameCallBack(DisplayFrame);
        }

        private bool IsStopAsked
        {
            get
            {
                return TalmedorStatus == Talmedor.TalmedorStatus.STOPED || TalmedorStatus == (int)TalmedorState.Stopping
                    || TalmedorStatus == (int)TalmedorState.Stopped;
            }
        }

        /// <summary>
        /// pi carries the samples of the music the engine has analysed so far.
        /// </summary>
        private int CheckStatus(IntPtr pv, ref int pi)
        {
            TalmedorManager.progressManager.samplesDone = pi;
            if (IsStopAsked)
            {
                if (TalmedorStatus == (int)TalmedorState.Stopping)
                {
                    TalmedorStatus = (int)TalmedorState.Stopped;
                }
                return WLibWrapper.TALMEDOR_STOP;
            }
            return WLibWrapper.TALMEDOR_OK;
        }

        private int RequestInput(IntPtr pv, int i, ref WLibWrapper.TalmedorClipInfo clipInfo,
            ref WLibWrapper.TalmedorFrameSize frameSize, ref WLibWrapper.TalmedorFrameType frameType)
        {
            if (currReader != null)
            {
                currReader.ReleaseResources();
            }
            currReader = MediaFactory.DefaultMapping.Create(clipInfo.FileName);
            return currReader != null ? WLibWrapper.TALMEDOR_OK : WLibWrapper.TALMEDOR_NOT_SUPPORTED;
        }

        private int GetFrame(IntPtr pv, int i, ref IntPtr ppv, ref WLibWrapper.TalmedorFrameSize frameSize)
        {
            Frame frame;
            if (currReader == null || currReader.Read(out frame, frameSize, WLibWrapper.TalmedorFrameType.TALMEDOR_FRAMETYPE_RGB565) < 0 || frame == null)
            {
                return WLibWrapper.TALMEDOR_ERROR;
            }
            lock (inputFrames)
            {
                inputFrames.Add(frame);
            }
            ppv = frame.Data;
            frameSize = frame.TalmedorFrameSize;
            return WLibWrapper.TALMEDOR_OK;
        }

        private int ReturnFrame(IntPtr pv, IntPtr pv2)
        {
            lock (inputFrames)
            {
                Frame frame = inputFrames.Find(delegate(Frame f) { return f.Data == pv2; });
                if (frame != null)
                {
                    inputFrames.Remove(frame);
                    frame.Release();
                }
            }
            return WLibWrapper.TALMEDOR_OK;
        }

        /// <summary>
        /// Hands out a new output frame once fewer than DISPLAY_BUFFER frames wait in the video
        /// buffer; TALMEDOR_STOP when a stop is asked for meanwhile.
        /// </summary>
        private int GetOutputFrame(IntPtr pv, ref IntPtr ppv, ref WLibWrapper.TalmedorFrameSize frameSize)
        {
            BufferIndexor video = BufferSingleton.CreateSingleton()[(int)BufferIndexor.Buffer_Type.Video_Type];
            while (video.Count >= Constants.DISPLAY_BUFFER)
            {
                if (IsStopAsked)
                {
                    return WLibWrapper.TALMEDOR_STOP;
                }
                Thread.Sleep(10);
            }
            ppv = WLibWrapper.AllocMem(Constants.IMAGE_SIZE);
            return ppv == IntPtr.Zero ? WLibWrapper.TALMEDOR_INSUFFICIENT_MEMORY : WLibWrapper.TALMEDOR_OK;
        }

        private int DisplayFrame(IntPtr pv, int i, IntPtr pv2, ref WLibWrapper.TalmedorFrameSize frameSize)
        {
            Frame frame = new Frame();
            frame.TalmedorFrameSize = frameSize;
            frame.TalmedorFrameType = WLibWrapper.TalmedorFrameType.TALMEDOR_FRAMETYPE_RGB565;
            frame.DisplayTime = i;
            frame.Data = pv2;
            frame.Sample = pv2;
            frame.needRelease = true;

            BufferSingleton.CreateSingleton()[(int)BufferIndexor.Buffer_Type.Video_Type].AddFrame(frame);
            displaySem.Release();
            finishTime = i;

            DisplayFrameEvent handler = DisplayFrameHandler;
            if (handler != null)
            {
                CustomBmp bmp = new CustomBmp();
                bmp.frame = frame;
                handler(bmp);
            }
            return WLibWrapper.TALMEDOR_OK;
        }
    }
}
