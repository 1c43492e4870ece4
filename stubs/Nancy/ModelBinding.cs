// Stand-in for Nancy.ModelBinding: binds a model from a JSON body or a url-encoded form.
using System.ComponentModel;
using System.Linq;
using Nancy.Validation;
using Newtonsoft.Json;

namespace Nancy.ModelBinding
{
    public static class ModuleExtensions
    {
        public static T Bind<T>(this NancyModule module) where T : new()
        {
            var request = module.Request;
            if ((request.ContentType ?? string.Empty).Contains("json"))
            {
                return JsonConvert.DeserializeObject<T>(request.Body) ?? new T();
            }

            var model = new T();
            DynamicDictionary form = request.Form;
            // Only form fields are read here. Nancy's default binder also takes values from the
            // query string and route parameters.
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                string value = form[property.Name];
                if (value != null)
                {
                    property.SetValue(model, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
                }
            }
            return model;
        }

        public static T BindAndValidate<T>(this NancyModule module) where T : new()
        {
            var model = module.Bind<T>();
            module.Validate(model);
            return model;
        }
    }
}
