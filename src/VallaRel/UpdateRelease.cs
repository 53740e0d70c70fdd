namespace VallaRel
{
    internal sealed class UpdateRelease
    {
        internal int version;
        internal string product;
        internal string channel;
        internal int sequence;
        internal string release;
        internal UpdateFile[] files;
        internal UpdateRemoval[] remove;
    }

    internal sealed class UpdateFile
    {
        internal string path;
        internal long size;
        internal string sha256;
    }

    internal sealed class UpdateRemoval
    {
        internal string path;
        internal string[] sha256;
    }
}
