/*
 * Keeps one lazily created app store that saves whenever the preferences object asks for a save. A
 * request that arrives before the store has loaded is remembered in a flag and carried out from
 * OnLoaded.
 */
using IdentityMine.Xbox.Presentation.Storage;

namespace DalriDor
{
public class AppStorage : AppStore<AppStorageData> 
{
    /// <summary>
    /// Several early requests collapse into one save, because OnLoaded clears this flag before it
    /// saves.
    /// </summary>
    private bool _saveNeeded;

    private AppStorage() : base("Plex Storage", "PlexStorage")
    {
    }

    private void Initialize()
    {
        Valralio.Preferences.Current.SaveRequested += Current_SaveRequested;
    }

    protected override void OnLoaded()
    {
        if (_saveNeeded)            
        {
            _saveNeeded = false;
            Save();
        }
    }

    static AppStorage _current;
    public static AppStorage Current
    {
        get
        {
            if (_current == null)
            {
                _current = new AppStorage();
                _current.Initialize();
            }
            return _current;
        }
    }

    void Current_SaveRequested(object sender, System.EventArgs e)
    {
        if (IsLoaded)
        {
            Save();
        }
        else
        {
            _saveNeeded = true;
        }
    }
}
}
