using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Daybreak.Gooey;

namespace Dawn.Gooey
{
    /// <summary>
    /// A combo box of plain strings: the chosen one shows in the combo box text style, the ones in
    /// the drop-down list in the item text style.
    /// </summary>
    public class DawnComboBox : ComboBox
    {
        public IEnumerable<string> Source
        {
            get { return ItemsSource as IEnumerable<string>; }
            set { ItemsSource = value; }
        }

        public DawnComboBox()
        {
            ItemTemplateSelector = new TextTemplateSelector();
        }

        private class TextTemplateSelector : DataTemplateSelector
        {
            private readonly DataTemplate _selectionTemplate = TextTemplate(Assets.ComboBoxTextStyle());
            private readonly DataTemplate _itemTemplate = TextTemplate(Assets.ComboBoxItemTextStyle());

            /// <summary>
            /// A drop-down entry is presented inside a ComboBoxItem, the chosen one inside the
            /// combo box itself.
            /// </summary>
            public override DataTemplate SelectTemplate(object item, DependencyObject container)
            {
                return (container as FrameworkElement)?.TemplatedParent is ComboBoxItem ? _itemTemplate : _selectionTemplate;
            }

            private static DataTemplate TextTemplate(Style style)
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding());
                text.SetValue(FrameworkElement.StyleProperty, style);
                return new DataTemplate { VisualTree = text };
            }
        }
    }
}
