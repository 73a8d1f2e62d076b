/*
 * Holds the extension's settings as a toolkit option model edited in the Options dialog: theme,
 * API key, model name, endpoint and a hidden counter. A static SettingsChanged event tells
 * listeners when settings load or the API key changes, and a new subscriber is called at once with
 * the current instance.
 */
using Community.VisualStudio.Toolkit;
using System;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel;

namespace BrasaTor.Options
{
    public class AdvancedOptions : BaseOptionModel<AdvancedOptions>, IRatingConfig
    {
        /// <summary>
        /// Static, so every handler hears changes from whichever instance raises them.
        /// </summary>
        private static event EventHandler _settingsChanged;

        public static event EventHandler SettingsChanged
        {
            add
            {
                // Only the handler being added is called below, not the ones already subscribed.
                _settingsChanged += value;
                // se esiste già un'istanza, solleva subito
                if (Instance != null && value != null)
                    value(Instance, EventArgs.Empty);
            }
            remove => _settingsChanged -= value;
        }

        [DisplayName("Dark theme support")]
        [Description("Determines if the BrasaTor window should render in dark mode when a dark Visual Studio theme is in use.")]
        [DefaultValue(Theme.Automatic)]
        [TypeConverter(typeof(EnumConverter))]
        public Theme Theme { get; set; }

        /// <summary>
        /// Hidden from the options grid.
        /// </summary>
        [Browsable(false)]
        public int RatingRequests { get; set; }

        private string apiKey = "ADD KEY HERE";

        [DisplayName("Velvelin API Key")]
        [Description("API key found on the Velvelin web app.")]
        public string ApiKey
        {
            get => apiKey;
            set
            {
                // Raised only on a real change, so assigning the same key again notifies no one.
                if (apiKey != value)
                {
                    apiKey = value;
                    _settingsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override void Load()
        {
            base.Load();
            // Raised after base.Load, so handlers read the loaded values, even when the key did
            // not change.
            _settingsChanged?.Invoke(this, EventArgs.Empty);
        }

        [DisplayName("Velvelin Model")]
        [Description("Select the Velvelin model.\r\nExamples: velvelin-full, velvelin-lite.")]
        [DefaultValue("velvelin-full")]
        public string VelvelinModel { get; set; } = "velvelin-full";

        [DisplayName("Velvelin API Endpoint")]
        [Description("Address of the Velvelin chat completions API.")]
        [DefaultValue("https://api.chatassistant.example/v1/chat/completions")]
        public string ApiEndpoint { get; set; } = "https://api.chatassistant.example/v1/chat/completions";

    }
}
