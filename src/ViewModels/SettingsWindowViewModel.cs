/*
 * Backs the settings dialog. Its window edits Properties.Settings.Default in place: Save writes the
 * settings and closes; closing in any other way reloads what was saved, so the edits are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using GoogleParser.Models;

namespace GoogleParser.ViewModels
{
    class SettingsWindowViewModel : BaseDialogViewModel
    {
        private bool saved;

        public Properties.Settings Settings => Properties.Settings.Default;

        /// <summary>
        /// The unverified keys, one a line; blank lines are dropped.
        /// </summary>
        public string UnverifiedTokensText
        {
            get => string.Join("\n", Settings.UnverifiedTokens);
            set => Settings.UnverifiedTokens = value.Split('\n').Select(s => s.Trim()).Where(s => s != "").ToList();
        }

        /// <summary>
        /// The export fields themselves, so editing one edits ColumnsToExport.
        /// </summary>
        public List<ExportField> ColumnsToExport { get; } = Properties.Settings.Default.ColumnsToExport.Values.ToList();

        public void Save()
        {
            Settings.Save();
            saved = true;
            TryClose(true);
        }

        protected override void OnDeactivate(bool close)
        {
            if (close && !saved)
                Settings.Reload();
        }
    }
}
