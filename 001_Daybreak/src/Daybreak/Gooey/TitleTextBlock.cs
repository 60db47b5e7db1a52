/*
 * A text block that takes its text in the constructor and uses the shared title style.
 */
using System.Windows.Controls;

namespace Daybreak.Gooey
{
    public class TitleTextBlock : TextBlock
    {
        public TitleTextBlock(string text)
        {
            Style = Assets.TitleTextStyle();
            Text = text;
        }
    }
}
