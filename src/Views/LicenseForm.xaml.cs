/*
 * Shows the license details bound to TordadexLicense.Details, with buttons to continue, cancel,
 * enter a license through AboutView or open a purchase link. The string constructor colours one of
 * three evaluation labels red. IsEvaluate records whether the user continued or became licensed,
 * and on closing the main window is shown only when that is set and the details ask for the form
 * at start. Links go through CheckUri: http, https and mailto pass as they are, and anything else
 * is resolved to a full path under the application directory and must exist.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Tordadex.MsiEditor.Wpf.Licensing;
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Views
{
    /// <summary>
    /// Interaction logic for LicenseForm.xaml
    /// </summary>
    public partial class LicenseForm
    {
        /// <summary>
        /// Starts false in both constructors and becomes true only through Continue or a successful
        /// license entry; Window_Closing reads it.
        /// </summary>
        bool IsEvaluate;
        public LicenseForm()
        {
            InitializeComponent();

            DataContext = TordadexLicense.Details;

            IsEvaluate = false;

            
        }

        public LicenseForm(string type)
        {
            InitializeComponent();
            DataContext = TordadexLicense.Details;

            // Any other value, including null, leaves all three labels in their default colour.
            switch (type)
            {
                case "Eval1":
                    Evaluation1.Foreground = new SolidColorBrush(Colors.Red);
                    break;

                case "Eval2":
                    Evaluation2.Foreground = new SolidColorBrush(Colors.Red);
                    break;
                case "Eval3":
                    Evaluation3.Foreground = new SolidColorBrush(Colors.Red);
                    break;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel or closing the window any other way leaves IsEvaluate false, so the main
            // window is not shown.
            if(TordadexLicense.Details.IsShowingOnStart && IsEvaluate)
            {
                MainWindowView mainView = GeneralConfig.MainWindow;
                mainView.Show();
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            IsEvaluate = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            var aboutView = new AboutView() { Owner = this };
            aboutView.ShowDialog();
            // ShowDialog blocks until AboutView closes, so IsLicensed reflects whatever was
            // entered there.
            if(TordadexLicense.Details.IsLicensed == true)
            {
                IsEvaluate = true;
                Close();
            }
        }

        private void BtnBuyClick(object sender, RoutedEventArgs e)
        {
            string url = GeneralConfig.BuyNowLink;
            OpenLink(url);
        }

          private void OpenLink(string url)
        {
            // CheckUri may replace url with a resolved full path, and that value is what gets
            // started and shown in the error message.
            if (CheckUri(ref url))
            {
                // With UseShellExecute the shell picks the handler: the default browser or mail
                // client for a link, or the associated application for a file or folder.
                var application = new ProcessStartInfo(url)
                                      {
                                          UseShellExecute = true
                                      };

                try
                {
                    Process process = Process.Start(application);

                    if (process != null)
                    {
                        // Close only releases this process object; the started program keeps
                        // running.
                        process.Close();
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    MessageBox.Show(ex.Message + "\n" + url, "Install application");
                }
            }
        }

          private bool CheckUri(ref string url)
          {
              if (string.IsNullOrEmpty(url))
              {
                  return false;
              }

              if (!url.StartsWith("http://"))
              {
                  if (!url.StartsWith("https://"))
                  {
                      if (!url.StartsWith("mailto:"))
                      {
                          url = NormilizePath(url, string.Empty, AppDomain.CurrentDomain.BaseDirectory);

                          if (!File.Exists(url) && !Directory.Exists(url))
                          {
                              return false;
                          }
                      }
                  }
              }

              return true;
          }

          /// <summary>
          /// An empty path becomes defaultRoot combined with defaultRelative when the root is
          /// rooted or starts with \\, and the current directory otherwise. A relative, non-UNC
          /// path is made absolute against defaultRoot. Anything else is returned unchanged.
          /// </summary>
          private string NormilizePath(string path, string defaultRelative, string defaultRoot)
          {
              if (string.IsNullOrEmpty(path))
              {
                  if (!string.IsNullOrEmpty(defaultRoot))
                  {
                      if (!Path.IsPathRooted(defaultRoot))
                      {
                          if (!defaultRoot.StartsWith(@"\\"))
                          {
                              path = Environment.CurrentDirectory;
                          }
                          else
                          {
                              path = Path.Combine(defaultRoot, defaultRelative);
                          }
                      }
                      else
                      {
                          path = Path.Combine(defaultRoot, defaultRelative);
                      }
                  }
                  else
                  {
                      path = Environment.CurrentDirectory;
                  }
              }
              else
              {
                  if (!Path.IsPathRooted(path))
                  {
                      if (!path.StartsWith(@"\\"))
                      {
                          // Environment.CurrentDirectory is process-wide, so it is saved here and
                          // set back once GetFullPath has resolved the path against defaultRoot.
                          string sd = Environment.CurrentDirectory;

                          if (!string.IsNullOrEmpty(defaultRoot))
                          {
                              if (!Path.IsPathRooted(defaultRoot))
                              {
                                  if (defaultRoot.StartsWith(@"\\"))
                                  {
                                      Environment.CurrentDirectory = defaultRoot;
                                  }
                              }
                              else
                              {
                                  Environment.CurrentDirectory = defaultRoot;
                              }
                          }

                          path = Path.GetFullPath(path);
                          Environment.CurrentDirectory = sd;
                      }
                  }
              }

              return path;
          }

          protected override void OnClosing(CancelEventArgs e)
          {
              // Focus goes back to the owner before the base closing logic runs.
              if (Owner != null)
              {
                  Owner.Focus();
              }

              base.OnClosing(e);
          }
    }
}
