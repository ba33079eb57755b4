namespace Prirorex.ForHekaton
{
    /// <summary>
    /// The add-in as SSMS 2014 loads it; it behaves as the ForKatmai one.
    /// </summary>
    public class Connect : Prirorex.ForKatmai.Connect
    {
    }
}
