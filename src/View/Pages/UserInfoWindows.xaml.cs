/*
 * Shows the signed-in user's account details once the window has loaded. It fetches user info
 * through MyRepository and fills in the email and creation date. When a subscription exists, it
 * also shows the plan, a badge image, the start and expiry times, and a progress bar of days left.
 * Logging out clears the remember flag in AppSettings and returns to the login window, and another
 * handler goes back to the main window.
 */
using Maui_Valnolor_Windows.Models;
using System.Windows;
using System.Windows.Controls;

namespace WPF_Valnolor.View.Pages
{
    /// <summary>
    /// Interaction logic for UserInfoWindow.xaml
    /// </summary>
    public partial class UserInfoWindow : Window
    {
        public UserInfoModel UserInfoModel { get; set; } = null!;
        Subscription subscription;
        public UserInfoWindow()
        {
            InitializeComponent();
            this.Loaded += UserInfoWindow_Loaded;
        }
        private async void UserInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadData();
        }
        private async Task LoadData()
        {
            var repository = new Repository.Main.MyRepository();
            var userInfoModel = await repository.GetUserInfo();
            if (userInfoModel != null)
            {
                UserInfoModel = userInfoModel.Data;
                // The labels are filled only when the repository returns a result; otherwise they
                // are left as they are.
                SetFrontValues();
            }

        }
        private void SetFrontValues()
        {
            try
            {
                var datastr = "dd MMMM yyyy";
                label_email.Text = UserInfoModel.email;
                label_createdday.Text = UserInfoModel.created_at.ToString(datastr);

                subscription = UserInfoModel.subscription;
                if (subscription != null)
                {
                    label_package.Text = subscription.subscription_plan;
                    // Only the type "free" gets the bronze image; every other type shows gold.
                    var imagename = subscription.subscription_type == "free" ? "bronze.png" : "gold.png";
                    SetImageSource(image_state, imagename);
                    //progressbar
                    var startDate = DateTime.UnixEpoch.AddSeconds(subscription.start_time);
                    var expiryDate = DateTime.UnixEpoch.AddSeconds(subscription.expiry_time);
                    label_activeday.Text = startDate.ToString();
                    label_expireday.Text = expiryDate.ToString();
                    SetProgressBarValues(startDate, expiryDate);
                }


            }
            catch
            {
            }

        }
        private void SetProgressBarValues(DateTime startDate, DateTime expiryDate)
        {
            try
            {
                // The day span counts both ends, and the remaining days are clamped at 0. For
                // example, a 29-day span gives 30 total days, and 12 days left gives 12 / 30 =
                // 0.4, so the bar shows 40.
                int kalkan_suresi_gun_cinsinden = (expiryDate - startDate).Days + 1;

                label_allday.Text = kalkan_suresi_gun_cinsinden.ToString();
                var val = (expiryDate - DateTime.Now).Days;

                val = val < 0 ? 0 : val;
                label_remainday.Text = val.ToString();

                var kalan_kalkan = 0.0;
                // Guards the division when the span is not positive, which leaves the bar at 0.
                if (kalkan_suresi_gun_cinsinden > 0)
                    kalan_kalkan = (double)val / kalkan_suresi_gun_cinsinden;

                progressbar.Value = kalan_kalkan * 100;
            }
            catch
            {
            }

        }
        private void LogOut_Tapped(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The flag is stored as the string "false", so readers must fetch it as a string.
            Utils.AppSettings.Set(Utils.Constants.RemmberUserkey, "false");
            new LoginWindow().Show();
            this.Close();
        }
        private void SetImageSource(Image imgControl, string fileName)
        {
            try
            {
                // The image is addressed by a relative URI under /Resources/Images/, and any error
                // while setting it is ignored.
                string path = "/Resources/Images/" + fileName;
                imgControl.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path, UriKind.Relative));
            }
            catch
            {
            }
        }
        private void EditInfo_Tapped(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            
        }

        private void NavigateToMainPage(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            new MainWindow().Show();
            this.Close();
        }
    }
}
