/*
 * Wraps the native switcher from a Board and schedules input and program changes. Both short
 * SwitchInput overloads funnel into the seven-argument form. That form reinterprets the managed
 * time codes as native ones and passes the enums as ints. ForceSwitch and SwitchProgram call the
 * native switcher directly.
 */
using System;
using System.Runtime.InteropServices;


namespace SELREFEN.Tsii
{
    public partial class Switcher : IDisposable
    {
        unsafe private tsii.Switcher* _switcher;

        unsafe public Switcher(Board b, Permissions p)
        {
            _switcher = b.GetSwitcher(p);
        }

        private void ReleaseResources()
        {
        }

        public void SwitchInput(VideoTimeCode startTime, VideoTimeCode endTime, InputSource input, uint videoPid, uint audioPid)
        {
            // Passes flags as 0, with no SwitchInputFlags bit set, and id 0.
            SwitchInput(startTime, endTime, input, videoPid, audioPid, 0, 0);
        }

        public void SwitchInputById(VideoTimeCode startTime, VideoTimeCode endTime, InputSource input, uint videoPid, uint audioPid, uint id)
        {
            // UseId (1) marks id as the value the native switch should use.
            SwitchInput(startTime, endTime, input, videoPid, audioPid, SwitchInputFlags.SwitchInputFlag_UseId, id);
        }

        public unsafe void SwitchInput(VideoTimeCode startTime, VideoTimeCode endTime, InputSource input, uint videoPid, uint audioPid, SwitchInputFlags flags, uint id)
        {
            // Both time codes are by-value parameters, so their addresses are taken directly and
            // each four-byte struct is reread as a tsii.VideoTimeCode.
            _switcher->SwitchInput(*(tsii.VideoTimeCode*)&startTime, *(tsii.VideoTimeCode*)&endTime, ((int)input), videoPid, audioPid, ((int)flags), id);
        }

        /// <summary>
        /// Switches immediately, with no time codes.
        /// </summary>
        public unsafe void ForceSwitch(InputSource input, uint videoPid, uint audioPid)
        {
            _switcher->ForceSwitch(((int)input), videoPid, audioPid);
        }

        /// <summary>
        /// Returns the native result code: 0 when switched, -1 when the program is already on.
        /// </summary>
        public unsafe int SwitchProgram(SwitchProgramFlags flags, VideoTimeCode switchTime, int nielsenId, int programId)
        {
            // flags may combine several SwitchProgramFlags bits into one int; for example,
            // Broadcast | Immediate is sent as 6.
            return _switcher->SwitchProgram(((int)flags), *(tsii.VideoTimeCode*)&switchTime, nielsenId, programId);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
                return;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
