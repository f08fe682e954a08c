/*
 * Defines two exception types, one for BLE failures and one for corrupt data, each with the three
 * usual constructors that pass message and inner exception to Exception.
 */
using System;

namespace FendaZa
{
    class BLEException : Exception
    {
        public BLEException()
        {
        }

        public BLEException(string message) : base(message)
        {
        }

        public BLEException(string message, Exception inner) : base(message, inner)
        {
        }

    }

    class CorruptDataException : Exception
    {
        public CorruptDataException()
        {
        }

        public CorruptDataException(string message) : base(message)
        {
        }

        public CorruptDataException(string message, Exception inner) : base(message, inner)
        {
        }
    }

}
