// Stand-in for a car park's picture server (the snapshot URL a car park reports with a passage,
// which tb_iocar_history.AddPic downloads). It serves the files put into its folder.
namespace Peers
{
    public class SnapshotServer : PhotoServer
    {
        public SnapshotServer(int port, string root) : base(port, root) { }
    }
}
