namespace Model.Transactions;

/// <summary>Creates a spooler port, and takes it away again.</summary>
public interface IPortCreator
{
    string PortName { get; set; }
    int PortNumber { get; set; }
    void Do();
    void Undo();
}

/// <summary>Creates a Windows printer on a port.</summary>
public interface IPrinterCreator
{
    string PrinterName { get; set; }
    string PrinterDriver { get; set; }
    string PortName { get; set; }
    void Do();
}
