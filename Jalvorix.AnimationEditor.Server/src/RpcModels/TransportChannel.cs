/*
 * Names the three channel kinds a transport can use: standard input/output, named pipe or socket.
 */
namespace Jalvorix.AnimationEditor.Server.RpcModels;

public enum TransportChannel
{
    StdIo,
    NamedPipe,
    Socket
}
