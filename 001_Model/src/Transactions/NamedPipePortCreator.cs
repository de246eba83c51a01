/*
 * Transaction step that adds a local printer port named PortName on Do and deletes that port on
 * Undo.
 */
namespace Model.Transactions;

public class NamedPipePortCreator : IPortCreator
{
    public string PortName { get; set; }
    public int PortNumber { get; set; }

    public void Do()
    {
        SafePrinter.AddLocalPort(PortName);
    }

    public void Undo()
    {
        SafePrinter.DeletePort(PortName);
    }
}
