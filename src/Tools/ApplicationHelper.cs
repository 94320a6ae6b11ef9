using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WELRALIX_Tools
{
    public class ApplicationHelper
    {
        public static readonly ApplicationHelper Instance = new ApplicationHelper();

        public Window MainWin { get; set; }

        /// <summary>
        /// Loads an image built into the application as a Resource, by its path in the project.
        /// </summary>
        public static ImageSource GetImage(string relativePath)
        {
            return new BitmapImage(new Uri("pack://application:,,,/" + relativePath));
        }
    }
}
