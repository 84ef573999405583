using System;
using System.Text;
using Perimeter.Sim;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// What a type number means on screen: a structure is named the way its button names it --
    /// "Pixel Cluster", not "PixelCluster". The readers are replaceable delegates; the default
    /// covers a type with no catalog entry by spacing its type name.
    public static class SessionLabels
    {
        public static Func<int, string> Type = Label;
        public static Func<int, string> Item = Copy.ItemLabel;

        static string Label(int type)
        {
            if (TypeTables.IsEnemyType(type)) return Copy.EnemyName(type, 1);
            var button = Copy.StructureLabel(type);
            // An empty button label falls back to the spaced type name.
            return button.Length > 0 ? button : SpacedTypeName(type);
        }

        public static string SpacedTypeName(int type) => Spaced(TypeTables.TypeName(type));

        /// An uppercase letter after a lowercase letter or a digit opens a word; runs of capitals
        /// stay together.
        public static string Spaced(string name)
        {
            // Null or empty gives "".
            if (string.IsNullOrEmpty(name)) return "";
            // The extra 4 leaves room for a few inserted spaces without regrowing.
            var b = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (i > 0)
                {
                    char prev = name[i - 1];
                    // "PixelCluster" becomes "Pixel Cluster", "Tier2Gate" becomes "Tier2 Gate",
                    // and "HQTower" stays whole because its capitals follow capitals.
                    if (char.IsUpper(ch) && (char.IsLower(prev) || char.IsDigit(prev))) b.Append(' ');
                }
                b.Append(ch);
            }
            return b.ToString();
        }
    }
}
