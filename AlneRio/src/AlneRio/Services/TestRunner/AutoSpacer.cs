/*
 * Raises OutputSpacer before output that follows a break. The break counter starts at 1 and the
 * last-spacer mark at 0, so the first OutputString raises a spacer. Later calls raise one only
 * after InvisibleBreak. Dispose raises a closing spacer if any spacer was raised.
 */
using System;

namespace AlneRio.Services.TestRunner
{
	public class AutoSpacer : IDisposable
	{
        public event EventHandler OutputSpacer;

		private int invisibleBreakCount = 1;
		private int lastInvisibleBreak;
		private int spacerCount;

        public int SpacerCount 
        {
            get 
            {
                return spacerCount;
            }
        }

        public virtual void Dispose()
		{
			if (lastInvisibleBreak > 0)
			{
				outputSpacer();
			}
		}

		public void OutputString()
		{
			if (invisibleBreakCount != lastInvisibleBreak)
			{
				outputSpacer();
			}
		}

		public void InvisibleBreak()
		{
			invisibleBreakCount++;
		}

		private void outputSpacer()
		{
			lastInvisibleBreak = invisibleBreakCount;
			spacerCount++;
            OnOutputSpacer(EventArgs.Empty);
		}

        protected virtual void OnOutputSpacer(EventArgs e)
        {
            if (OutputSpacer != null)
            {
                OutputSpacer(this, e);
            }
        }
    }
}
