// Stand-in for the static Results class of FluentResults' older API, which the probes were written for:
// FluentResults 3.16.0 has these calls on Result, and each is handed on to it.
using System.Linq;

namespace FluentResults
{
    public static class Results
    {
        public static Result Ok() => Result.Ok();

        public static Result<T> Ok<T>(T value) => Result.Ok(value);

        public static Result Fail(string message) => Result.Fail(message);

        public static Result Fail(IError error) => Result.Fail(error);

        public static Result<T> Fail<T>(string message) => Result.Fail<T>(message);

        public static Result<T> Fail<T>(IError error) => Result.Fail<T>(error);

        public static Result Merge(params ResultBase[] results) => Result.Ok().WithReasons(results.SelectMany(result => result.Reasons));
    }
}
