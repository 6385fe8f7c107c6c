/*
 * Keeps one persisted application-state row holding the language, the main window size and the
 * split ratios, through the shared database context. Each method first fetches the first row in
 * AppStates; when the table is empty it creates one with a language resolved from the current
 * culture and saves it. Setters change that row and save at once, so even a getter can write when
 * it has to create the row.
 */
namespace SoundManager.Systems
{
    using SoundManager.DB;
    using SoundManager.Model;

    public sealed class AppStateService
    {
        public LanguageType GetLanguageType()
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            return appState.LanguageType;
        }
        public void SetLanguageType(LanguageType languageType)
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            appState.LanguageType = languageType;
            db.SaveChanges();
        }
        
        /// <summary>
        /// Width and height are stored exactly as given, with no range checks.
        /// </summary>
        public void SetMainWindowProperty(
            double width,
            double height)
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            appState.MainWindowWidth = width;
            appState.MainWindowHeight = height;
            db.SaveChanges();
        }

        public void SetSplitRatios(double topRatio, double leftRatio)
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            appState.SplitTopRatio = topRatio;
            appState.SplitLeftRatio = leftRatio;
            db.SaveChanges();
        }

        public (double TopRatio, double LeftRatio) GetSplitRatios()
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            return (appState.SplitTopRatio, appState.SplitLeftRatio);
        }

        /// <summary>
        /// Returns the shared instance rather than a new context, so nothing here disposes it and
        /// tracked changes are shared by every call.
        /// </summary>
        private static AppDbContext CreateDbContext(){
            return AppDbContext.Instance;
        }

        private static AppState GetOrCreateAppState(AppDbContext db)
        {
            // If more than one row exists, only the first one returned is read or changed.
            var appState = db.AppStates.FirstOrDefault();

            if (appState != null)
                return appState;

            appState = new AppState
            {
                LanguageType = ResolveDefaultLanguageType()
            };
            db.AppStates.Add(appState);
            // Saving straight away means the default row exists before any caller changes it.
            db.SaveChanges();

            return appState;
        }

        private static LanguageType ResolveDefaultLanguageType()
        {
            return LanguageTypeResolver.ResolveFromCurrentCulture();
        }
    }
}
