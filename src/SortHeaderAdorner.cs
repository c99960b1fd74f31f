/*
 * Small UI and data types. One is an adorner that draws a sort-direction triangle on an element.
 * Another is a file entry holding a name and a size. There is also an observable exclusion entry
 * carrying a pending-update marker, the enum for that marker, and a key/value string pair.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.ComponentModel;

namespace LanteZa
{
    /// <summary>
    /// Draws a filled black triangle 7 wide and 4 high near the right edge of the adorned element,
    /// pointing up for Ascending and down for Descending.
    /// </summary>
    public class SortAdorner : Adorner
    {
        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            Direction = dir;
        }

        /// <summary>
        /// The path geometries are parsed once and shared by all instances.
        /// </summary>
        private static Geometry m_ascGeometry =
                Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");

        private static Geometry m_descGeometry =
            Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Elements narrower than 20 units get no arrow.
            if (this.AdornedElement.RenderSize.Width < 20)
                return;

            // With a 100×25 header, the offset is (85, 10), so the triangle spans x 85 to 92 and y
            // 10 to 14, about centred vertically.
            TranslateTransform transform = new TranslateTransform
                (this.AdornedElement.RenderSize.Width - 15, (this.AdornedElement.RenderSize.Height - 5) / 2);
            drawingContext.PushTransform(transform);

            Geometry geometry = m_ascGeometry;
            if (this.Direction == ListSortDirection.Descending)
                geometry = m_descGeometry;
            drawingContext.DrawGeometry(Brushes.Black, null, geometry);

            // Pop removes the translation pushed above, so later drawing is not shifted.
            drawingContext.Pop();
        }
    }

    public class CachedFile
    {
        /// <summary>
        /// Defaults give an empty name and a size of zero instead of null.
        /// </summary>
        public CachedFile()
        {
            this.FileName = string.Empty;
            this.FileSize = 0;
        }

        public string FileName { get; set; }

        public ulong FileSize { get; set; }
    }

    /// <summary>
    /// Exclusion list entry whose path and icon notify bound controls when they change.
    /// </summary>
    public class ExcludedFile : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void Notify(string propName)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
            }
        }
        
        private string m_imagePath;
        public string ImagePath
        {
            get { return m_imagePath; }
            set
            {
                // Assigning an equal value raises no PropertyChanged.
                if (value == m_imagePath)
                    return;

                m_imagePath = value;
                Notify("ImagePath");
            }
        }

        private string m_filePath;
        public string FilePath
        {
            get { return m_filePath; }
            set
            {
                if (value == m_filePath)
                    return;

                m_filePath = value;
                Notify("FilePath");
            }
        }

        /// <summary>
        /// Plain property that never raises PropertyChanged.
        /// </summary>
        public ExcludedItemUpdateOption DataSrcUpdate { get; set; }
    }

    /// <summary>
    /// What UWFDataProvider still has to do with an exclusion entry: nothing, add it, or remove it.
    /// </summary>
    public enum ExcludedItemUpdateOption
    {
        None,
        Add,
        Remove
    }

    /// <summary>
    /// Simple holder for a pair of strings; no notification.
    /// </summary>
    internal class RegistryKeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
