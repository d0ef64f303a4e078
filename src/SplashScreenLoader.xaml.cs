namespace SolneNia
{
    /// <summary>Shows the progress of indexing the game's files.</summary>
    public partial class SplashScreenLoader
    {
        public SplashScreenLoader()
        {
            InitializeComponent();
        }
    }
}
