/*
 * Shows feedback for the current QlClr.Event through bindable text and image properties, which the
 * control's template is expected to display. Setting Event runs a change callback that reads the
 * event's "uitext" and "uiimage" attributes. It then either updates the feedback properties or
 * clears them. Image names are turned into bitmaps through QlClr.Bio.Uri and kept in a
 * per-instance cache, so each name is loaded and decoded at most once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using QlClr.Bio;

namespace ControlCenter
{
    public class BioFeedback : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty FeedbackImageProperty;
        public static readonly DependencyProperty FeedbackTextProperty;
        public static readonly DependencyProperty BackgroundImageProperty;
        public static readonly DependencyProperty EventProperty;

        /// <summary>
        /// Decoded images keyed by their "uiimage" name; entries are never removed for the life of
        /// the control.
        /// </summary>
        private Dictionary<string, ImageSource> _imageMap;

        static BioFeedback()
        {
            FeedbackImageProperty = DependencyProperty.Register("FeedbackImage", typeof(ImageSource), typeof(BioFeedback));
            FeedbackTextProperty = DependencyProperty.Register("FeedbackText", typeof(string), typeof(BioFeedback));
            BackgroundImageProperty = DependencyProperty.Register("BackgroundImage", typeof(ImageSource), typeof(BioFeedback));
            EventProperty =
                DependencyProperty.Register(
                    "Event",
                    typeof(QlClr.Event),
                    typeof(BioFeedback),
                    new PropertyMetadata(null, new PropertyChangedCallback(OnEventPropertyChanged)));
            // Makes WPF look up this control's template in a theme style keyed by the BioFeedback
            // type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BioFeedback), new FrameworkPropertyMetadata(typeof(BioFeedback)));
        }

        public BioFeedback()
        {
            _imageMap = new Dictionary<string, ImageSource>();
        }

        private static void OnEventPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BioFeedback ctrl = (BioFeedback)d;
            QlClr.Event evt = (QlClr.Event)e.NewValue;
            // A null event or one with an empty Id clears the feedback; any other event may update
            // it.
            if (evt != null && evt.Id != "")
            {
                // The cast throws if the attribute holds a non-string value.
                string text = (string)evt.Attributes["uitext"];
                ImageSource img = null;
                string name = (string)evt.Attributes["uiimage"];
                if (name != null)
                    img = ctrl.GetImageSource(name);
                // If neither attribute yields anything, the previous feedback stays on screen. If
                // only one is present, the other property is set to null, so text without an image
                // removes the old image.
                if (text != null || img != null)
                {
                    ctrl.FeedbackText = text;
                    ctrl.FeedbackImage = img;
                }
            }
            else
            {
                ctrl.FeedbackText = null;
                ctrl.FeedbackImage = null;
            }
        }

        public ImageSource FeedbackImage
        {
            get
            {
                return (ImageSource)GetValue(FeedbackImageProperty);
            }
            set
            {
                SetValue(FeedbackImageProperty, value);
            }
        }

        public string FeedbackText
        {
            get
            {
                return (string)GetValue(FeedbackTextProperty);
            }
            set
            {
                SetValue(FeedbackTextProperty, value);
            }
        }

        public ImageSource BackgroundImage
        {
            get
            {
                return (ImageSource)GetValue(BackgroundImageProperty);
            }
            set
            {
                SetValue(BackgroundImageProperty, value);
            }
        }

        public QlClr.Event Event
        {
            get
            {
                return (QlClr.Event)GetValue(EventProperty);
            }
            set
            {
                SetValue(EventProperty, value);
            }
        }

        private ImageSource GetImageSource(string imageName)
        {
            // A cache hit skips loading and decoding.
            if (_imageMap.ContainsKey(imageName))
                return _imageMap[imageName];

            QlClr.Bio.Uri uri = new QlClr.Bio.Uri(imageName);
            byte[] buf = uri.Load();
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            // The loaded bytes are wrapped in a stream, and BeginInit/EndInit bracket the setup so
            // the bitmap is built from StreamSource when EndInit runs.
            img.StreamSource = new MemoryStream(buf);
            img.EndInit();
            // The image is cached only after decoding succeeds, so a failed load leaves no entry
            // and the exception reaches the Event change callback.
            _imageMap[imageName] = img;
            return img;
        }
    }
}
