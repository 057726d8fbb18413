/*
 * Checks that PositionPersister restores a saved window rectangle from the registry, and that it
 * leaves the rectangle unchanged when nothing has been saved.
 */
using System.Windows;
using Microsoft.Win32;
using Xunit;

namespace ArticleRatings.Tests
{
    public class PositionTests
    {
        class Frame
        {
        }

        class FramePosition : Common.PositionPersister<object, Frame>
        {
            /// <summary>
            /// Position reads and writes this field, so the test can set and inspect the rectangle
            /// directly.
            /// </summary>
            public Rect Rect;

            public FramePosition(Frame frame, Rect rect)
                : base(frame)
            {
                Form = frame;
                Rect = rect;
            }

            protected override Rect Position
            {
                get { return Rect; }
                set { Rect = value; }
            }
        }

        [Fact]
        public void PositionIsRestoredFromTheSettingsOfTheLastSave()
        {
            try
            {
                var unsaved = new FramePosition(new Frame(), new Rect(1, 2, 3, 4));
                unsaved.Restore();
                Assert.Equal(new Rect(1, 2, 3, 4), unsaved.Rect);

                new FramePosition(new Frame(), new Rect(10.7, 20, 300, 400)).Save();
                var next = new FramePosition(new Frame(), new Rect(1, 2, 3, 4));
                next.Restore();
                // The saved X of 10.7 comes back as 10, so the fraction is dropped.
                Assert.Equal(new Rect(10, 20, 300, 400), next.Rect);
            }
            finally
            {
                // The saves are expected under the key named after the Frame type. Passing false
                // skips the error when the key is missing, and deleting it makes the next run
                // start with nothing saved.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ArticleRatings\Positions\Frame", false);
            }
        }
    }
}
