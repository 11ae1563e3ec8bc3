namespace Replay.Common.Implementation.AD
{
    using System.ComponentModel;

    /// <summary>
    /// Автоматически созданный класс ресурсов со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан средством StronglyTypedResourceBuilder
    // класс с помощью таких средств, как ResGen или Visual Studio.
    // Чтобы добавить или убрать член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ActiveDirectoryLocalization
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ActiveDirectoryLocalization()
        {
        }

        /// <summary>
        /// Возврат кэшированного экземпляра ResourceManager, используемого этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Replay.Common.Implementation.AD.ActiveDirectoryLocalization", typeof(ActiveDirectoryLocalization).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        /// Переопределяет свойство CurrentUICulture текущего потока для всех
        /// обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Ищет локализованную строку, похожую на Can&apos;t connect to the domain with provided credentials..
        /// </summary>
        public static string CannotConnectToDomainUsingSpecifiedCredentials
        {
            get
            {
                return ResourceManager.GetString("CannotConnectToDomainUsingSpecifiedCredentials", resourceCulture);
            }
        }
        
        /// <summary>
        /// Ищет локализованную строку, похожую на Cannot resolve domain name because DNS service is not operational..
        /// </summary>
        public static string CannotResolveDomainNameBecauseDNSISNotOperational
        {
            get
            {
                return ResourceManager.GetString("CannotResolveDomainNameBecauseDNSISNotOperational", resourceCulture);
            }
        }
        
        /// <summary>
        /// Ищет локализованную строку, похожую на Domain cannot be reached. Please reinstall the Virtual Ready component..
        /// </summary>
        public static string DomainIsUnreachable
        {
            get
            {
                return ResourceManager.GetString("DomainIsUnreachable", resourceCulture);
            }
        }
        
        /// <summary>
        /// Ищет локализованную строку, похожую на Active Directory credentials are invalid..
        /// </summary>
        public static string InvalidActiveDirectoryCredentilas
        {
            get
            {
                return ResourceManager.GetString("InvalidActiveDirectoryCredentilas", resourceCulture);
            }
        }
        
        /// <summary>
        /// Ищет локализованную строку, похожую на The value specified is not a valid domain address. Please change the domain address and try again..
        /// </summary>
        public static string NotDomainAddress
        {
            get
            {
                return ResourceManager.GetString("NotDomainAddress", resourceCulture);
            }
        }
        
        /// <summary>
        /// Ищет локализованную строку, похожую на The format of the specified domain name is invalid..
        /// </summary>
        public static string TheFormatOfTheSpecifiedDomainNameIsInvalid
        {
            get
            {
                return ResourceManager.GetString("TheFormatOfTheSpecifiedDomainNameIsInvalid", resourceCulture);
            }
        }
    }
}
