/*
 * Creates repository drivers by reflection. The requested interface type selects one of three CUBE
 * class names, the parameters' location is normalized and its scheme checked, and then the named
 * class is resolved and built with the parameters as its constructor argument. The created object
 * must implement IServiceProvider. The generic overload casts it to the requested type.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Validation;
using Common;
using Security.Context;

namespace DORLERIA.Repositories {
    public class RepositoryDriverFactory{
        public const string CubeDriverClassName			= "DORLERIA.Drivers.CUBE.CubeRepositoryDriver";
        public const string CubeNotificationClassName   = "DORLERIA.Drivers.CUBE.CubeNotificationDriver";
        public const string CubeLockingServiceClassName = "DORLERIA.Drivers.CUBE.CubeLockingDriver";
        private static bool Verbose						=> ClassTrace.IsTraceEnabled(typeof(RepositoryDriverFactory));

        /// <summary>
        /// Types other than the notification and locking interfaces fall through to the repository
        /// driver class.
        /// </summary>
        public static string GetDriverClassName(Type iftype){
            return
                    iftype == typeof(DORLERIA.Publications.INotificationService)	? CubeNotificationClassName
                :   iftype == typeof(IDistributedLockingService)			? CubeLockingServiceClassName
                :                                                           CubeDriverClassName                                           
            ;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the resolved class does not implement T.
        /// </summary>
        public static void CreateDriverObject<T>(out T	result, RepositoryDriverParameters argument) where T: class => result = (T)CreateDriverObject(typeof(T), argument);

        public static object CreateDriverObject(Type dtype, RepositoryDriverParameters argument){
            // The location is normalized before parsing; text that still is not a valid URI throws
            // from the Uri constructor.
            Uri			location	= new(RepositoryUriValidator.NormalizeRepositoryURI(argument.Location));
            string		scheme, classname
                    				= GetDriverClassName(dtype);

            // All four accepted schemes lead to the same CUBE driver creation; anything else
            // throws.
            scheme				= location.Scheme.ToLowerInvariant();

            object				result;

            if (scheme == "http" || scheme == "https" || scheme == "crrp" || scheme == "cuty")
                result			= CreateCubeDriver(argument, classname);
            else
                throw new NotSupportedException("E4366-12: DORLERIA repository scheme " + scheme.Quote() + " was not supported.");
                
            
            if (Verbose)
                Log.Create(LogSeverity.debug).WithHeader("M4913-02: CUBE repository " + argument.Location.Quote() + " driver [" + result + "] created:").WithFormattedData(new {classname, argument.Location, user = argument.Security?.UserName}).Submit();

            return result;
        }

        public static Task<object?> GetNotificationService(IRepositoryLocator locator, ISecurityContext security){

            RepositoryDriverParameters argument		= new (){Location = locator.SelectedLocation, Security = security};

            CreateDriverObject(out DORLERIA.Publications.INotificationService result, argument);

            // The service is created synchronously and wrapped in an already completed task.
            return Task.FromResult(result as object);
        }

        private static IServiceProvider CreateCubeDriver(RepositoryDriverParameters argument, string classname){

            if (!PartialTypeResolver.TryResolve(classname, null, out Type type))
                throw new NotSupportedException("E4366-14: DORLERIA driver implementation [" + classname + "] unavailable.");

            // Activator needs a constructor that accepts a RepositoryDriverParameters; if there is
            // none it throws MissingMethodException.
            object service			= Activator.CreateInstance(type, argument)!;
            if (service is not IServiceProvider provider)
                throw new ArgumentException("E4366-14: DORLERIA driver implementation [" + classname + "] does not support service provider.");

            return provider;
        }
    }

    public class RepositoryDriverParameters{
        /// <summary>
        /// Must be set before CreateDriverObject, which normalizes and parses it.
        /// </summary>
        public string					Location		= null!;
        public ISecurityContext?		Security		= null;
    }
}
