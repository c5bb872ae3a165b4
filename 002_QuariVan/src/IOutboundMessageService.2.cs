/*
 * Declares a single entry point that processes an OutboundMessageCommand.
 */
namespace QuariVan;

public interface IOutboundMessageService {
    void process(OutboundMessageCommand command);
}
