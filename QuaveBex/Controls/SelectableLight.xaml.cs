/*
 * A WPF user control for a light the user can pick. A click only raises WasSelected; the owner
 * decides whether to set Selected, which shows or hides the selection ring.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaveBex
{
    /// <summary>
    /// A round light the user can pick. FillBrush is what it shows; SendBrush, when set, is the
    /// colour meant for the device instead.
    /// </summary>
    public partial class SelectableLight : UserControl
    {
        /// <summary>
        /// It is a dependency property so XAML can bind it; a light with no brush set shows gray.
        /// </summary>
        public static readonly DependencyProperty FillBrushProperty
            = DependencyProperty.Register("FillBrush", typeof(Brush), typeof(SelectableLight), new FrameworkPropertyMetadata(Brushes.Gray));

        public event EventHandler WasSelected;

        private bool _selected;

        public SelectableLight()
        {
            InitializeComponent();
        }

        public Brush FillBrush
        {
            get { return (Brush)GetValue(FillBrushProperty); }
            set { SetValue(FillBrushProperty, value); }
        }

        public Brush SendBrush { get; set; }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                // Hidden rather than Collapsed keeps the ring's layout space, so the light does
                // not shift when it is picked.
                ellipseSelection.Visibility = _selected ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private void Light_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (WasSelected != null)
                WasSelected(this, EventArgs.Empty);
        }
    }
}
