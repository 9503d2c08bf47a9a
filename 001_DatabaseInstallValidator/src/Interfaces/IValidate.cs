using System;
using System.Collections.Generic;

namespace DatabaseInstallValidator.Interfaces
{
    /// <summary>A validation step: it adds itself to the run list and reports whether it passed.</summary>
    public interface IValidate : IContinuable, IDisposable
    {
        bool IsValid();
        void Register(ref List<IValidate> tests);
    }

    /// <summary>Whether the run goes on after this step fails.</summary>
    public interface IContinuable
    {
        bool CanContinue { get; set; }
    }
}
