namespace Prirorex.ForKilimanjaro
{
    /// <summary>
    /// The add-in as SSMS 2008 R2 loads it; it behaves as the ForKatmai one.
    /// </summary>
    public class Connect : Prirorex.ForKatmai.Connect
    {
    }
}
