using System;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

namespace Elderen.ApplicationControl.RalleMex.Utils
{
    internal class AssemblyInfo
    {
        public AssemblyInfo() : this(Assembly.GetExecutingAssembly()) { }

        public AssemblyInfo(Assembly assembly)
        {
            var titleAttr = GetAssemblyAttribute<AssemblyTitleAttribute>(assembly);
            Title = titleAttr?.Title ?? string.Empty;

            var descAttr = GetAssemblyAttribute<AssemblyDescriptionAttribute>(assembly);
            Description = descAttr?.Description ?? string.Empty;

            var companyAttr = GetAssemblyAttribute<AssemblyCompanyAttribute>(assembly);
            Company = companyAttr?.Company ?? string.Empty;

            var productAttr = GetAssemblyAttribute<AssemblyProductAttribute>(assembly);
            Product = productAttr?.Product ?? string.Empty;

            var copyrightAttr = GetAssemblyAttribute<AssemblyCopyrightAttribute>(assembly);
            Copyright = copyrightAttr?.Copyright ?? string.Empty;

            var trademarkAttr = GetAssemblyAttribute<AssemblyTrademarkAttribute>(assembly);
            Trademark = trademarkAttr?.Trademark ?? string.Empty;

            var fileVerAttr = GetAssemblyAttribute<AssemblyFileVersionAttribute>(assembly);
            FileVersion = fileVerAttr?.Version ?? string.Empty;

            var guidAttr = GetAssemblyAttribute<GuidAttribute>(assembly);
            Guid = guidAttr?.Value ?? string.Empty;

            var langAttr = GetAssemblyAttribute<NeutralResourcesLanguageAttribute>(assembly);
            NeutralLanguage = langAttr?.CultureName ?? string.Empty;

            var comVisibleAttr = GetAssemblyAttribute<ComVisibleAttribute>(assembly);
            IsComVisible = comVisibleAttr?.Value ?? false;

            AssemblyVersion = assembly.GetName()?.Version?.ToString() ?? string.Empty;
        }

        private static T GetAssemblyAttribute<T>(Assembly assembly) where T : Attribute
        {
            var result = assembly.GetCustomAttributes(typeof(T), true);
            if (result == null || result.Length == 0) { return null; }
            return (T)result[0];
        }

        public static AssemblyInfo CurrentExecutingInstance => _currentExecutingInstance.Value;

        public bool IsComVisible;

        private static Lazy<AssemblyInfo> _currentExecutingInstance = new Lazy<AssemblyInfo>(() => new AssemblyInfo());

        public string Title { get; }
        public string Description { get; }
        public string Company { get; }
        public string Product { get; }
        public string Copyright { get; }
        public string Trademark { get; }
        public string AssemblyVersion { get; }
        public string FileVersion { get; }
        public string Guid { get; }
        public string NeutralLanguage { get; }
    }
}
