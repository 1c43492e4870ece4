// Stand-in for Nancy 1.x: the module, routes, views, negotiation and error pipeline the service calls.
// Status codes are System.Net.HttpStatusCode, so that modules importing System.Net too see one type.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Nancy.Validation;

namespace Nancy
{
    public class NancyContext
    {
        public Request Request { get; set; }
    }

    public class Request
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public dynamic Form { get; set; } = new DynamicDictionary();
    }

    /// <summary>Values by name, read as dynamic members or by index; a missing name gives null.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, DynamicDictionaryValue> values = new Dictionary<string, DynamicDictionaryValue>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            // A missing name gives null in this stub. Nancy returns a DynamicDictionaryValue whose
            // HasValue is false.
            get { return values.TryGetValue(name, out var value) ? value : null; }
            set { values[name] = new DynamicDictionaryValue(value); }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    public class DynamicDictionaryValue : DynamicObject
    {
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static implicit operator string(DynamicDictionaryValue value) => value?.Value?.ToString();

        public override string ToString() => Value?.ToString();
    }

    public class RouteBuilder
    {
        private readonly string method;
        private readonly NancyModule module;

        public RouteBuilder(string method, NancyModule module)
        {
            this.method = method;
            this.module = module;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set { module.Routes.Add(new Route(method, path, value)); }
        }
    }

    public class Route
    {
        private readonly Regex pattern;

        public Route(string method, string path, Func<dynamic, dynamic> action)
        {
            Method = method;
            Action = action;
            // "{name*}" takes the rest of the path, "{name}" one segment.
            var expression = string.Concat(Regex.Split(path, @"(\{\w+\*?\})").Select(part => !part.StartsWith("{") ? Regex.Escape(part)
                : part.EndsWith("*}") ? "(?<" + part.Trim('{', '}', '*') + ">.+)" : "(?<" + part.Trim('{', '}') + ">[^/]+)"));
            // Only {name} and {name*} are understood here. Nancy also accepts optional segments,
            // constraints such as {id:int} and regex segments.
            pattern = new Regex("^" + expression + "/?$", RegexOptions.IgnoreCase);
        }

        public string Method { get; }
        public Func<dynamic, dynamic> Action { get; }

        public DynamicDictionary Match(string method, string path)
        {
            var match = pattern.Match(path);
            if (!Method.Equals(method, StringComparison.OrdinalIgnoreCase) || !match.Success)
            {
                return null;
            }
            var parameters = new DynamicDictionary();
            foreach (var name in pattern.GetGroupNames().Where(n => !char.IsDigit(n[0])))
            {
                parameters[name] = Uri.UnescapeDataString(match.Groups[name].Value);
            }
            return parameters;
        }
    }

    /// <summary>An HTML page from the Views folder of the program folder.</summary>
    public class View
    {
        public View(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Returns the file's raw text with no view engine and no model. Nancy renders views
        /// through its view engines and also accepts View[name, model].
        /// </summary>
        public string Render() => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Views", Name + ".html"));
    }

    public class ViewRenderer
    {
        public View this[string name] => new View(name);
    }

    public class Negotiator
    {
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;
        public string ReasonPhrase { get; private set; }
        public object Model { get; private set; }

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Negotiator WithModel(object model)
        {
            Model = model;
            return this;
        }

        public Negotiator WithReasonPhrase(string reasonPhrase)
        {
            ReasonPhrase = reasonPhrase;
            return this;
        }
    }

    public class ErrorPipeline
    {
        public List<Func<NancyContext, Exception, dynamic>> Items { get; } = new List<Func<NancyContext, Exception, dynamic>>();

        public void AddItemToEndOfPipeline(Func<NancyContext, Exception, dynamic> item)
        {
            Items.Add(item);
        }
    }

    public abstract class NancyModule
    {
        protected NancyModule()
        {
            // Only GET, POST and DELETE builders exist here. Nancy's module also has Put, Patch,
            // Head and Options.
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Delete = new RouteBuilder("DELETE", this);
        }

        public List<Route> Routes { get; } = new List<Route>();
        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public RouteBuilder Delete { get; }
        public ViewRenderer View { get; } = new ViewRenderer();
        public Negotiator Negotiate => new Negotiator();
        public ErrorPipeline OnError { get; } = new ErrorPipeline();
        public NancyContext Context { get; set; } = new NancyContext { Request = new Request() };
        public Request Request => Context.Request;
        public ModelValidationResult ModelValidationResult { get; set; } = new ModelValidationResult();
    }
}
