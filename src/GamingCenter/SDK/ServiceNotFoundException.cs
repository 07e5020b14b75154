/*
 * An exception type with a default constructor and one that takes a message.
 */
namespace GamingCenter.SDK
{
    using System;

    public class ServiceNotFoundException : Exception
    {
        public ServiceNotFoundException() { }

        public ServiceNotFoundException(string msg) : base(msg)
        {

        }
    }
}
