// Stand-in detail: the plug-in's files name Rhino's language setting both as Rhino.ApplicationSettings.AppearanceSettings and, under "using Rhino;", as ApplicationSettings.AppearanceSettings; C# finds no namespace through a using, so this global forwarder gives the second form the same setting.
public static partial class ApplicationSettings
{
    public static partial class AppearanceSettings
    {
        public static int LanguageIdentifier
        {
            get { return Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier; }
            set { Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier = value; }
        }
    }
}
