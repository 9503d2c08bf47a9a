/*
 * Serves as the common base of the validator tests: each one implements IsValid, Register and
 * Dispose, and exposes a public CanContinue flag that the test and its caller can set and read.
 */
using System;
using DatabaseInstallValidator.ArgumentTypes;
using DatabaseInstallValidator.Common;
using DatabaseInstallValidator.Interfaces;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DatabaseInstallValidator.Tests
{
    public abstract class TestBase : IValidate, IContinuable, IDisposable
    {
        public bool CanContinue { get; set; }

        protected TestBase()
        {
        }

        public abstract bool IsValid();
        public abstract void Register(ref List<IValidate> tests);
        public abstract void Dispose();
    }
}
