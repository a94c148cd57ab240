/*
 * Enumerates licensing plans; Unknown is zero, the enum's default value.
 */
using System.Security.Cryptography;

namespace Calrator.Licensing
{
    public enum CalratorPlan
    {
        Unknown = 0,
        Basic = 1,
        Pro = 2,
        Unlimited = 3,
        Starter = 4
    }
}
