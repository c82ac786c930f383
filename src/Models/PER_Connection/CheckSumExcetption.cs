/*
 * Message-less exception that PERConnection throws when a data monitor reply's checksum doesn't
 * match.
 */
using System;

namespace PERSP.Models.PER_Connection
{
    public class CheckSumExcetption : Exception
    {
        public CheckSumExcetption() : base()
        {
        }
    }
}
