/*
 * Checks an assembly's public surface during initialization, and the check exists only in DEBUG
 * builds because of the Conditional attribute. Every exported type must be exempt, either through
 * the skip list, an ExportedType or XML root attribute, XML-mapped properties, or a name or
 * namespace rule. A second pass rejects multiple-resolve types that also inherit an interface
 * marked for auto-start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Common.Core.Properties;
using Common.Define.Services;
using Lib.NetExtension.Attributes.Code;
using Lib.NetExtension.Extensions;

namespace Common.Core;

internal static class BuildVerifier
{
    [Conditional("DEBUG")]
    public static void CheckAssemblyConformsConcept(Assembly assemblyToCheck, IEnumerable<Type> typesToSkipChecking)
    {
        // A type fails when none of the exemptions apply. A type named Resources, a null or
        // XAML-generated namespace, a registered type, ExportedType, XmlRoot, or any property
        // carrying XmlElement or XmlAttribute each exempt it. All offenders are reported together
        // in one exception.
        Type[] incorrectlyDefinedClasses = assemblyToCheck.GetExportedTypes()
            .Where(x => x.Name != "Resources" &&
                        x.Namespace != null &&
                        !x.Namespace.Contains("XamlGeneratedNamespace") &&
                        !typesToSkipChecking.Contains(x) &&
                        x.GetCustomAttribute<ExportedTypeAttribute>() is null &&
                        x.GetCustomAttribute<XmlRootAttribute>() == null &&
                        x.GetProperties().All(y => y.GetCustomAttribute<XmlElementAttribute>() is null &&
                                                   y.GetCustomAttribute<XmlAttributeAttribute>() is null))
            .ToArray();
        if (incorrectlyDefinedClasses.Any())
        {
            throw new InvalidOperationException(string.Format(Resources.BuildVerifier_CheckAssemblyConformsPrismConcept_Incorrect_module_design, assemblyToCheck,
                string.Join(", ", incorrectlyDefinedClasses.Select(x => x.Name))));
        }
        
        foreach (Type multipleResolveInterface in assemblyToCheck.GetTypes().Where(x => x.IsTypeOrDerivedType<IMultipleResolveRegistrationSupport>()))
        {
            // The marker interfaces themselves are excluded, so only further interfaces carrying
            // AutoStartAttribute cause the failure.
            Type? multipleAutoStartClasses = multipleResolveInterface.GetInterfaces()
                .Where(x => x != typeof(IMultipleResolveRegistrationSupport) &&
                            x != typeof(IScopedResolvableObject) &&
                            x != typeof(IResolvableObject))
                .FirstOrDefault(x => x.GetCustomAttribute<AutoStartAttribute>() != null);
            if (multipleAutoStartClasses != null)
            {
                throw new InvalidOperationException(string.Format(Resources.BuildVerifier_CheckAssembly_MultipleAutostartIncompatibility, multipleAutoStartClasses));
            }
        }
    }
}
