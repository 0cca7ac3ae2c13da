using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PrilaRen.Pages
{
    /// <summary>
    /// The frame every page is shown in: the side image, the page's own layout and the
    /// Next/Cancel/Close buttons. MainWindow shows this frame, not the page.
    /// </summary>
    public partial class WizardPageBase : UserControl
    {
        /// <summary>
        /// The page whose layout is hosted; its names stay reachable through SetText.
        /// </summary>
        private FrameworkElement hostedPage;

        public WizardPageBase()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The page's layout. An element has one logical parent, so it is taken out of the page
        /// that still holds it as Content.
        /// </summary>
        public UIElement PageContent
        {
            get => PageHost.Content as UIElement;
            set
            {
                hostedPage = LogicalTreeHelper.GetParent(value) as FrameworkElement;
                if (hostedPage is ContentControl page)
                {
                    page.Content = null;
                }
                PageHost.Content = value;
            }
        }

        public Visibility NextButtonVisibility
        {
            get => NextButton.Visibility;
            set => NextButton.Visibility = value;
        }

        public Visibility CancelButtonVisibility
        {
            get => CancelButton.Visibility;
            set => CancelButton.Visibility = value;
        }

        public Visibility CloseButtonVisibility
        {
            get => CloseButton.Visibility;
            set => CloseButton.Visibility = value;
        }

        public void SetSideImage(UIConfig uiConfig)
        {
            if (!string.IsNullOrEmpty(uiConfig?.sideImage))
            {
                SideImage.Source = new BitmapImage(new Uri("pack://application:,,,/" + uiConfig.sideImage, UriKind.Absolute));
            }
        }

        /// <summary>
        /// Sets the content of a named button or the text of a named text block, in this frame or
        /// in the hosted page. A name that neither holds is ignored.
        /// </summary>
        public void SetText(string name, string text)
        {
            switch (FindName(name) ?? hostedPage?.FindName(name))
            {
                case ContentControl control:
                    control.Content = text;
                    break;
                case TextBlock textBlock:
                    textBlock.Text = text;
                    break;
            }
        }
    }
}
