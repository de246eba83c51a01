/*
 * Sends each log message as UTF-8 bytes over an outbound named pipe on the local machine,
 * connecting on demand inside a retry wrapper. LogMessage swallows any failure, so a missing
 * listener never reaches the caller.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace Model.Logging;

public class PipeLogger : ILogTarget
{
    public PipeLogger()
    {
        _clientPipe = new NamedPipeClientStream(".", "com.printdistributor.com.logging", PipeDirection.Out,
            PipeOptions.WriteThrough, TokenImpersonationLevel.Anonymous);
    }

    public void LogMessage(string message)
    {
        try
        {
            Retryable.Retry(2, 10, () =>
            {
                if (!_clientPipe.IsConnected)
                {
                    try
                    {
                        // A zero timeout makes a single attempt with no waiting. When no server is
                        // listening the write below is skipped.
                        _clientPipe.Connect(0);
                    }
                    catch (TimeoutException)
                    {
                        // Not an issue
                    }   
                }

                if (_clientPipe.IsConnected)
                {
                    var buffer = Encoding.UTF8.GetBytes(message);
                    _clientPipe.Write(buffer, 0, buffer.Length);
                }
            });
        }
        catch
        {
            // The console logger is not up, which is not an issue.
        }
    }

    private readonly NamedPipeClientStream _clientPipe;
}
