/*
 * Shared look-and-feel values: two font families, a builder for pack URIs to image files embedded
 * in this assembly, factory methods that each build a WPF Style for one element type, and a
 * TextBlock extension that measures the space above capital letters. The grey text colour comes
 * from Colours.Black4, and the text box background comes from Colours.Black9. Each style method
 * builds a new Style on every call, so a caller can change its copy without touching the copies
 * handed to others.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Daybreak.Gooey
{
    public static class Assets
    {
        /// <summary>
        /// Expression-bodied, so each read creates a new FontFamily instance instead of sharing
        /// one.
        /// </summary>
        public static FontFamily RegularFontFamily => new FontFamily("Segoe UI");

        public static FontFamily BoldFontFamily => new FontFamily("Segoe UI Bold");

        internal static Uri GetResourceUri(string filename)
        {
            var assemblyName = typeof(Assets).Assembly.GetName().Name;
            var uriString = @"pack://application:,,,/" + assemblyName + ";Component/Gooey/Resources/" + filename;
            return new Uri(uriString);
        }

        public static Style TextBlockStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextElement.FontSizeProperty, 16D));
            style.Setters.Add(new Setter(TextElement.FontFamilyProperty, RegularFontFamily));
            style.Setters.Add(new Setter(TextElement.ForegroundProperty, new SolidColorBrush(Colours.Black4)));
            return style;
        }

        public static Style TextBoxStyle()
        {
            var style = new Style(typeof(TextBox));
            // Dark fill, a white one-unit border and grey 14-point text, two points smaller than
            // the body text styles.
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colours.Black9)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Colors.White)));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1D)));
            style.Setters.Add(new Setter(TextElement.FontSizeProperty, 14D));
            style.Setters.Add(new Setter(TextElement.FontFamilyProperty, RegularFontFamily));
            style.Setters.Add(new Setter(TextElement.ForegroundProperty, new SolidColorBrush(Colours.Black4)));
            return style;
        }

        public static Style ParagraphStyle()
        {
            var style = new Style(typeof(Paragraph));
            style.Setters.Add(new Setter(TextElement.FontSizeProperty, 16D));
            style.Setters.Add(new Setter(TextElement.FontFamilyProperty, RegularFontFamily));
            style.Setters.Add(new Setter(TextElement.ForegroundProperty, new SolidColorBrush(Colours.Black4)));
            style.Setters.Add(new Setter(Block.TextAlignmentProperty, TextAlignment.Left));
            // BlockLineHeight makes every line exactly LineHeight (24) tall whatever glyphs it
            // holds. The 12 bottom margin then spaces paragraphs by half a line.
            style.Setters.Add(new Setter(Block.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight));
            style.Setters.Add(new Setter(Block.LineHeightProperty, 24D));
            style.Setters.Add(new Setter(Block.MarginProperty, new Thickness(0, 0, 0, 12)));
            return style;
        }

        public static Style LinkStyle()
        {
            var style = new Style(typeof(Hyperlink));
            style.Setters.Add(new Setter(TextElement.FontSizeProperty, 16D));
            // White and semibold, so links stand out from the grey body text. No TextDecorations
            // setter is added, so the hyperlink's default underline is left unchanged.
            style.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(TextElement.FontFamilyProperty, RegularFontFamily));
            return style;
        }

        public static Style ButtonTextStyle()
        {
            // Sets no font family, so the label takes the family it inherits. The uneven padding,
            // 7 above and 9 below, sets the label's vertical position.
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 16D));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(0, 7, 0, 9)));
            return style;
        }

        public static Style ComboBoxTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, RegularFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 16D));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            return style;
        }

        /// <summary>
        /// Drop-down items use smaller (12) text at regular weight, unlike the 16 semibold text in
        /// ComboBoxTextStyle.
        /// </summary>
        public static Style ComboBoxItemTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, RegularFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12D));
            return style;
        }

        public static Style TitleTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, RegularFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 32D));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
            // A 36 line height on 32-point text keeps wrapped title lines close together, and the
            // 24 bottom margin separates the title from what follows it.
            style.Setters.Add(new Setter(TextBlock.LineHeightProperty, 36D));
            style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 0, 0, 24)));
            return style;
        }

        public static Style ProgressStatusTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, RegularFontFamily));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 16D));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(TextBlock.LineHeightProperty, 24D));
            style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(0, 12, 0, 0)));
            return style;
        }

        /// <summary>
        /// Returns the distance from the top of the first line down to the top of its capital
        /// letters. FormattedText.Baseline measures from the top to the baseline, and CapsHeight is
        /// a fraction of the em size, so it is multiplied by FontSize. For example, with FontSize
        /// 16, a baseline of 20 and a CapsHeight of 0.7, the result is 20 - 11.2 = 8.8. Only the
        /// family's first typeface is used, so the TextBlock's weight and style play no part.
        /// </summary>
        public static double GetLeading(this TextBlock tb)
        {
            var typeface = tb.FontFamily.GetTypefaces().First();

            var ft = new FormattedText(
                tb.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                FrameworkElement.GetFlowDirection(tb),
                typeface,
                tb.FontSize,
                tb.Foreground);

            double trailingLeading = ft.Baseline - typeface.CapsHeight * tb.FontSize;

            return trailingLeading;
        }
    }
}
