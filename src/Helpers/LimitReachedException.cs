/*
 * Thrown when the table holds as many rows as the licence allows.
 */
using System;

namespace GoogleParser.Helpers
{
    public class LimitReachedException : Exception
    {
    }
}
