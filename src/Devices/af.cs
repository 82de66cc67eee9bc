namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Stand-in of the hidden-string table: it decodes nothing and hands back a neutral token of
    /// the id, so a text read through it matches no real field.
    /// </summary>
    public static class af
    {
        public static string ld(int id)
        {
            return "[" + id + "]";
        }
    }
}
