namespace Perimeter.Client.Input
{
    /// <summary>
    /// One entry of the input tables, addressed as "Action" or "Action/Part".
    /// </summary>
    public sealed class KeyEntry
    {
        public readonly string Id;
        public readonly string Action;
        public readonly string Part;
        public readonly KeyContext Context;
        public readonly KeySection Section;

        public KeyEntry(string action, string part, KeyContext context, KeySection section)
        {
            Action = action;
            Part = part;
            // ("Pan", null) gives "Pan", and ("Pan", "Up") gives "Pan/Up".
            Id = part == null ? action : action + "/" + part;
            Context = context;
            Section = section;
        }
    }
}
