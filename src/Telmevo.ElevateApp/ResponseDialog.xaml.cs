namespace Telmevo.ElevateApp
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Telmevo.Agent.ElevateApp;
    using Telmevo.Agent.ElevateApp.Constants;

    /// <summary>
    /// The dialog the tray shows for each status the agent pushes. The client sets the texts and
    /// the buttons to show before Show; Duration, when above zero, runs a countdown in seconds.
    /// </summary>
    public partial class ResponseDialog : Window
    {
        private readonly PipeConnectionService _pipeConnectionService;
        private readonly App _app;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public string CompanyName { get; set; }
        public string LogoPath { get; set; }
        public string IconPath { get; set; }
        public string DialogTitle { get; set; }
        public string DialogMessage { get; set; }
        public string Link { get; set; }
        public bool IsBottomRight { get; set; }
        public int Duration { get; set; }

        public ResponseDialog(PipeConnectionService pipeConnectionService, App app)
        {
            this._pipeConnectionService = pipeConnectionService;
            this._app = app;
            this.InitializeComponent();
            this._timer.Tick += Timer_Tick;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = this.CompanyName;
            this.TxtCompanyName.Text = this.CompanyName;
            this.TxtTitle.Text = this.DialogTitle;
            this.TxtMessage.Text = this.DialogMessage;
            if (File.Exists(this.LogoPath))
            {
                this.ImgLogo.Source = new BitmapImage(new Uri(this.LogoPath));
            }
            if (File.Exists(this.IconPath))
            {
                this.Icon = BitmapFrame.Create(new Uri(this.IconPath));
            }
            if (this.IsBottomRight)
            {
                this.UpdateLayout();
                this.Left = SystemParameters.WorkArea.Right - this.ActualWidth;
                this.Top = SystemParameters.WorkArea.Bottom - this.ActualHeight;
            }
            if (this.Duration > 0)
            {
                this.TxtCountdown.Visibility = Visibility.Visible;
                this.ShowRemaining();
                this._timer.Start();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            this.Duration--;
            this.ShowRemaining();
            if (this.Duration <= 0)
            {
                this._timer.Stop();
            }
        }

        private void ShowRemaining()
        {
            this.TxtCountdown.Text = TimeSpan.FromSeconds(Math.Max(this.Duration, 0)).ToString(@"hh\:mm\:ss");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            this._timer.Stop();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(this.Link) { UseShellExecute = true });
            this.Close();
        }

        private async void BtnFinishNow_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, Global.RequestFinishMessage, Global.RequestFinishTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await this._pipeConnectionService.SendMessageAsync(new { command = "CompleteRequest" });
                this.Close();
            }
        }

        private void BtnRequestAdmin_Click(object sender, RoutedEventArgs e)
        {
            this._app.RunSelfAsAdmin();
            this.Close();
        }
    }
}
