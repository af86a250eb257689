/*
 * Three protocol kinds; Customer is 0, so it is the default value.
 */
namespace PCSetup
{
    public enum ProtocolType
    {
        Customer = 0,
        /// <summary>
        /// Implicitly 1, and PIC 2.
        /// </summary>
        Garvato,
        PIC,
    }
}
