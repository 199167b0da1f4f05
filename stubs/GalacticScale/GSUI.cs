// Stand-in for GalacticScale's settings controls (GSUI); not the real mod. An option of the
// settings page: a key in the preferences, a label, a control type ("Checkbox", "Combobox",
// "Group"), a default value, the callback run when the player changes it and the postfix run when
// the page shows it. A "Group" holds its options in Data.
using System.Collections.Generic;

namespace GalacticScale
{
    public delegate void GSOptionCallback(object value);

    public delegate void GSOptionPostfix();

    public class GSUIGroupData
    {
        public List<GSUI> options = new List<GSUI>();
    }

    public class GSUI
    {
        public GS2MainSettings owner;
        public string key;
        public string label;
        public string type;
        public object defaultValue;
        public string hint;
        public GSOptionCallback callback;
        public GSOptionPostfix postfix;
        /// <summary>The value the control shows.</summary>
        public object Value;

        public GSUIGroupData Data { get; }

        public GSUI(GS2MainSettings owner, string key, string label, string type, object defaultValue, GSOptionCallback callback, GSOptionPostfix postfix, string hint)
        {
            this.owner = owner;
            this.key = key;
            this.label = label;
            this.type = type;
            this.defaultValue = defaultValue;
            this.callback = callback;
            this.postfix = postfix;
            this.hint = hint;
            if (type == "Group")
                Data = new GSUIGroupData();
        }

        /// <summary>A callback that saves the new value under the option's key, then runs then.</summary>
        public GSOptionCallback CreateDefaultCallback(GSOptionCallback then)
        {
            return value =>
            {
                owner.Preferences.Set(key, value);
                owner.Preferences.Save();
                then?.Invoke(value);
            };
        }

        /// <summary>A postfix that shows the saved value, or the default.</summary>
        public GSOptionPostfix CreateDefaultPostfix()
        {
            return () => Value = defaultValue is bool b ? owner.Preferences.GetBool(key, b) : (object)owner.Preferences.GetString(key, (string)defaultValue);
        }
    }
}
