/*
 * Builds the main window and lets it swap language resources at run time. The constructor
 * registers the window as ApplicationHelper's shared MainWin, creates the main view model with a
 * logger, binds it as DataContext and only then calls Init, so whatever Init starts already sees
 * both in place. LoadLanguages keeps one language dictionary merged at a time.
 */
using System;
using System.Linq;
using System.Windows;
using BRIRIRO.ViewModels;
using log4net;
using WELRALIX_Tools;

namespace BRIRIRO
{
    public partial class MainWindow : Window
    {
        private const string LANGUAGES = "Languages/";

        public MainWindow()
        {
            InitializeComponent();
            ApplicationHelper.Instance.MainWin = this;
            MainViewModel viewModel = new MainViewModel(this, LogManager.GetLogger(typeof(MainWindow)));
            DataContext = viewModel;
            viewModel.Init();
        }

        /// <summary>
        /// Puts Languages/&lt;lang&gt;.xaml in place of the language dictionary loaded before.
        /// </summary>
        public void LoadLanguages(string lang)
        {
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            // The old one is found by its Source path, so a dictionary merged without a Source is
            // never removed here; when none matches, the new one is simply added.
            ResourceDictionary old = dictionaries.FirstOrDefault(d => d.Source != null && d.Source.OriginalString.Contains(LANGUAGES));
            if (old != null)
                dictionaries.Remove(old);
            dictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/" + LANGUAGES + lang + ".xaml") });
        }
    }
}
