// Stand-in for Nancy.Validation and its FluentValidation adapter: results, errors and Validate.
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;

namespace Nancy.Validation
{
    public class ModelValidationError
    {
        public ModelValidationError(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }

    public class ModelValidationResult
    {
        public IDictionary<string, IList<ModelValidationError>> Errors { get; } = new Dictionary<string, IList<ModelValidationError>>();

        public bool IsValid => !Errors.Any();
    }

    public static class ModelValidationErrorExtensions
    {
        public static void Add(this IDictionary<string, IList<ModelValidationError>> errors, string name, string errorMessage)
        {
            if (!errors.TryGetValue(name, out var list))
            {
                errors[name] = list = new List<ModelValidationError>();
            }
            list.Add(new ModelValidationError(errorMessage));
        }
    }

    public static class ModuleExtensions
    {
        /// <summary>
        /// Hands on to the FluentValidation validator of the instance's type found in the loaded
        /// assemblies; without one the instance is valid.
        /// </summary>
        public static ModelValidationResult Validate<T>(this NancyModule module, T instance)
        {
            var validatorType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => !t.IsAbstract && typeof(IValidator<T>).IsAssignableFrom(t));
            var result = new ModelValidationResult();
            if (validatorType != null)
            {
                // The validator is found by scanning the loaded assemblies and is created with
                // Activator on each call. Nancy gets validators through its validator locator and
                // factory.
                var validator = (IValidator<T>)Activator.CreateInstance(validatorType);
                foreach (var failure in validator.Validate(new ValidationContext<T>(instance)).Errors)
                {
                    result.Errors.Add(failure.PropertyName, failure.ErrorMessage);
                }
            }
            module.ModelValidationResult = result;
            return result;
        }
    }
}
