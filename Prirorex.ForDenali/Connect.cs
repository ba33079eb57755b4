namespace Prirorex.ForDenali
{
    /// <summary>
    /// The add-in as SSMS 2012 loads it; it behaves as the ForKatmai one.
    /// </summary>
    public class Connect : Prirorex.ForKatmai.Connect
    {
    }
}
