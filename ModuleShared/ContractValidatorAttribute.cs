using System;

namespace ModuleShared
{
    /// <summary>
    /// Base of the parameter contracts; the caller of an API method checks each argument with
    /// Verify and throws the Exception it gives when the check fails.
    /// </summary>
    public abstract class ContractValidatorAttribute : Attribute
    {
        public abstract bool Verify(object Value);

        public abstract Exception Exception(string ParameterName);
    }
}
