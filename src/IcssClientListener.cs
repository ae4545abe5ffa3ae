namespace MIRIVO.Bg.SmartCamera.Model
{
    /// <summary>
    /// Listens to the Intel context-sensing (ICSS) client, as IcstClientListener does.
    /// </summary>
    public class IcssClientListener : IcstClientListener, ContextSensingClient.IClientListener
    {
    }
}
