// Stand-in for Microsoft.Management.Infrastructure, Windows' CIM client: serves the class BFn,
// whose method DoBFn hands the buffer in the BDat instance's Bytes to the BIOS stand-in, SmBios.DoBFn.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure.Options;
using Wmi;

namespace Microsoft.Management.Infrastructure.Options
{
    public class DComSessionOptions
    {
        public TimeSpan Timeout { get; set; }
    }
}

namespace Microsoft.Management.Infrastructure
{
    public enum CimType { UInt8Array, Instance }

    [Flags]
    public enum CimFlags { ReadOnly = 1, In = 2 }

    public class CimSession : IDisposable
    {
        /// <summary>
        /// Ignores the computer name and options, whereas the real CimSession.Create opens a
        /// session to that computer.
        /// </summary>
        public static CimSession Create(string computerName, DComSessionOptions sessionOptions)
        {
            return new CimSession();
        }

        public IEnumerable<CimInstance> EnumerateInstances(string namespaceName, string className)
        {
            if (className == "BFn")
                yield return new CimInstance("BFn");
        }

        /// <summary>
        /// Ignores the namespace, instance and method name and always runs SmBios.DoBFn, whereas
        /// the real call invokes the named WMI method.
        /// </summary>
        public CimMethodResult InvokeMethod(string namespaceName, CimInstance instance, string methodName, CimMethodParametersCollection methodParameters)
        {
            var data = (CimInstance)methodParameters.First(p => p.Name == "Data").Value;
            var result = new CimInstance("BDat");
            result.CimInstanceProperties.Add(CimProperty.Create("Bytes", SmBios.DoBFn((byte[])data.CimInstanceProperties.First(p => p.Name == "Bytes").Value), CimType.UInt8Array, CimFlags.ReadOnly));
            return new CimMethodResult { OutParameters = { CimMethodParameter.Create("Data", result, CimType.Instance, CimFlags.ReadOnly) } };
        }

        public void Dispose()
        {
        }
    }

    public class CimInstance
    {
        public CimInstance(string className)
        {
        }

        public List<CimProperty> CimInstanceProperties { get; } = new List<CimProperty>();
    }

    public class CimProperty
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public static CimProperty Create(string name, object value, CimType type, CimFlags flags) => new CimProperty { Name = name, Value = value };
    }

    public class CimMethodParameter
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public static CimMethodParameter Create(string name, object value, CimType type, CimFlags flags) => new CimMethodParameter { Name = name, Value = value };
    }

    public class CimMethodParametersCollection : List<CimMethodParameter>
    {
    }

    public class CimMethodResult
    {
        public CimMethodParametersCollection OutParameters { get; } = new CimMethodParametersCollection();
    }
}
