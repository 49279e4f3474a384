/*
 * Stores the injected DiskoMcpClient in a read-only field, its only member besides the
 * constructor.
 */
namespace zalledor.Services.Mcp;

public class DiskoMcpPrompts
{
    private readonly DiskoMcpClient _DiskoMcpClient;

    public DiskoMcpPrompts(DiskoMcpClient diskoMcpClient)
    {
        _DiskoMcpClient = diskoMcpClient;
    }
}
