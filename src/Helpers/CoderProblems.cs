/*
 * Defines a fixed, ordered catalogue of coding practice problems and lets callers look one up by
 * id. Each entry has an id, a title, a difficulty, a description with backtick-marked identifiers,
 * and a Python starter. The starter is a stub function followed by a print of one sample call.
 * CoderLanguagePresets.StarterCode uses that starter for Python and for language names it does not
 * list.
 */
using BellaLio.App.Models;

namespace BellaLio.App.Helpers;

public static class CoderProblems
{
    /// <summary>
    /// Ten problems in display order, all rated Easy except Maximum Subarray, which is Medium. Each
    /// starter's function body is just pass, so running a starter unchanged prints None for its
    /// sample call, for example print(fib(10)) prints None until fib is written.
    /// </summary>
    public static readonly IReadOnlyList<CoderProblem> All = new[]
    {
        new CoderProblem
        {
            // Ids use only lowercase letters and underscores, so FileLabel's sanitising would
            // leave them as they are, and two_sum would become two_sum.py for Python.
            Id = "two_sum",
            Title = "Two Sum",
            Difficulty = "Easy",
            Description =
                "Given an array of integers `nums` and an integer `target`, return indices of the two numbers that add up to `target`.\n\n" +
                "Assume exactly one solution and you may not use the same element twice.",
            StarterPython = "def two_sum(nums, target):\n    # return indices i, j\n    pass\n\nprint(two_sum([2, 7, 11, 15], 9))",
        },
        new CoderProblem
        {
            Id = "reverse_string",
            Title = "Reverse String",
            Difficulty = "Easy",
            Description =
                "Write a function that reverses a string in-place (or returns a reversed copy if your language prefers immutability).",
            StarterPython = "def reverse_string(s):\n    pass\n\nprint(reverse_string(\"hello\"))",
        },
        new CoderProblem
        {
            Id = "palindrome_number",
            Title = "Palindrome Number",
            Difficulty = "Easy",
            Description =
                "Given an integer `x`, return `True` if `x` reads the same forward and backward, otherwise `False`.",
            StarterPython = "def is_palindrome(x):\n    pass\n\nprint(is_palindrome(121))",
        },
        new CoderProblem
        {
            Id = "fizzbuzz",
            Title = "FizzBuzz",
            Difficulty = "Easy",
            Description =
                "For integers 1..n, print `Fizz` if divisible by 3, `Buzz` if by 5, `FizzBuzz` if by both, else the number.",
            StarterPython = "def fizzbuzz(n):\n    pass\n\nprint(fizzbuzz(15))",
        },
        new CoderProblem
        {
            Id = "max_subarray",
            Title = "Maximum Subarray",
            Difficulty = "Medium",
            Description =
                "Given an integer array `nums`, find the contiguous subarray with the largest sum and return that sum.",
            StarterPython = "def max_subarray(nums):\n    pass\n\nprint(max_subarray([-2,1,-3,4,-1,2,1,-5,4]))",
        },
        new CoderProblem
        {
            Id = "valid_parentheses",
            Title = "Valid Parentheses",
            Difficulty = "Easy",
            Description =
                "Given a string containing `()[]{}`, determine if the brackets are balanced and closed in the correct order.",
            StarterPython = "def is_valid(s):\n    pass\n\nprint(is_valid(\"()[]{}\"))",
        },
        new CoderProblem
        {
            Id = "binary_search",
            Title = "Binary Search",
            Difficulty = "Easy",
            Description =
                "Given a sorted array `nums` and `target`, return the index of `target` or `-1` if not found. Use O(log n) time.",
            StarterPython = "def binary_search(nums, target):\n    pass\n\nprint(binary_search([-1,0,3,5,9,12], 9))",
        },
        new CoderProblem
        {
            Id = "merge_sorted",
            Title = "Merge Sorted Arrays",
            Difficulty = "Easy",
            Description =
                "Merge two sorted integer arrays into one sorted array.",
            StarterPython = "def merge_sorted(a, b):\n    pass\n\nprint(merge_sorted([1,3,5],[2,4,6]))",
        },
        new CoderProblem
        {
            Id = "fibonacci",
            Title = "Fibonacci",
            Difficulty = "Easy",
            Description =
                "Return the nth Fibonacci number (0-indexed: F(0)=0, F(1)=1).",
            StarterPython = "def fib(n):\n    pass\n\nprint(fib(10))",
        },
        new CoderProblem
        {
            Id = "count_vowels",
            Title = "Count Vowels",
            Difficulty = "Easy",
            Description =
                "Count the number of vowels (a,e,i,o,u — case insensitive) in a string.",
            StarterPython = "def count_vowels(s):\n    pass\n\nprint(count_vowels(\"BellaLio Coder\"))",
        },
    };

    /// <summary>
    /// Returns the first problem whose Id matches by ordinal comparison ignoring case, or null when
    /// none matches; for example Find("FizzBuzz") returns the fizzbuzz entry, and an unknown or
    /// null id returns null.
    /// </summary>
    public static CoderProblem? Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
