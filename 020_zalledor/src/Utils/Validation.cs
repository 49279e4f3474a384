/*
 * Request validation built from ValidationCriteria objects, each holding a deferred condition and
 * a deferred error message, created through Required, Exist or AtLeastOneOf.
 * Validator.JsonValidate runs every condition and joins the messages of the failing ones into one
 * string. It wraps that string in a JsonResult with success false. When all conditions pass it
 * returns null, so callers go on only when the result is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Utils
{
    public class ValidationCriteria
    {
        public Func<bool> Condition { get; set; }
        public Func<string> ErrorMessage { get; set; }

        public static ValidationCriteria Required(object value, Func<string> message) => new ValidationCriteria
        {
            Condition = () => IsNonEmpty(value),
            ErrorMessage = message
        };

        public static ValidationCriteria Required(object value, string propertyName) => Required(value,
            () => string.Format("{0} is required.", propertyName));

        public static ValidationCriteria Exist(object value, Func<string> description) => new ValidationCriteria
        {
            Condition = () => IsNonEmpty(value),
            ErrorMessage = description
        };

        /// <summary>
        /// Strings must contain a non-whitespace character, while any other value only has to be
        /// non-null. So "  " fails but a boxed 0 passes.
        /// </summary>
        private static bool IsNonEmpty(object value) =>
            value is not string str
                ? value != null
                : !string.IsNullOrWhiteSpace(str);

        /// <summary>
        /// Passes when at least one pair's value is non-empty. The message lists every property
        /// name, for example "One of the following properties must be set: Email, Phone".
        /// </summary>
        public static ValidationCriteria AtLeastOneOf(IEnumerable<Tuple<object, string>> valueToPropName) => new ValidationCriteria
        {
            Condition = () =>
            {
                var setProperty = valueToPropName.Where(val => IsNonEmpty(val.Item1));

                return setProperty.FirstOrDefault() != null;
            },
            ErrorMessage = () =>
            {
                var properties = valueToPropName.Select(pair => pair.Item2);

                return $"One of the following properties must be set: {string.Join(", ", properties)}";
            }
        };
    }

    public static class Validator
    {
        private static T GetResponse<T>(Func<IEnumerable<ValidationCriteria>> validator,
            Func<T> creator) where T: JsonResult
        {
            var errors = Validate(validator);
            // default(T) is null for the JsonResult class, which is how JsonValidate signals that
            // every condition passed.
            if (errors.Length == 0)
                return default(T);

            var result = creator();
            result.Value = new { success = false, error = errors.ToString() };
            // A null ContentType lets the JSON output use its default content type.
            result.ContentType = null;
            return result;
        }

        public static ActionResult JsonValidate(Func<IEnumerable<ValidationCriteria>> validator) =>
            GetResponse(validator, () => new JsonResult(new object()));

        public static ActionResult JsonValidate(IEnumerable<ValidationCriteria> criteria) => JsonValidate(() => criteria);

        /// <summary>
        /// Each failing message is followed by a line break, so two failures give "A is required."
        /// and "B is required." on separate lines, with a trailing break.
        /// </summary>
        private static string Validate(Func<IEnumerable<ValidationCriteria>> validator) =>
            validator()
               .Where(criteria => !criteria.Condition())
               .Aggregate(new StringBuilder(), (builder, criteria) =>
                {
                    builder.AppendLine(criteria.ErrorMessage());
                    return builder;
                })
               .ToString();

    }
}
