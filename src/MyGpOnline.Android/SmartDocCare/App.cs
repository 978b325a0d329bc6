namespace SmartDocCare
{
    /// <summary>
    /// The SmartDocCare Forms application.
    /// </summary>
    public class App : Xamarin.Forms.Application
    {
        public App()
        {
            // An empty page, so the application has a MainPage as soon as LoadApplication runs.
            MainPage = new Xamarin.Forms.ContentPage();
        }
    }
}
