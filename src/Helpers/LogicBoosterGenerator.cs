/*
 * Generates random sequence, arithmetic, word and deduction puzzles and grades typed answers
 * against them. Generate resolves the category (picking one of four at random for an empty or
 * "Mixed" request) and the difficulty, hands off to a per-category chooser that picks one
 * generator for that level, and retries so the returned text differs from the previous one, which
 * is kept in static state. Each generator draws numbers or pool entries from the shared Random,
 * computes the answer together with the question, and packs text, hint, answer, accepted variants
 * and explanation into a Puzzle record. Grade takes that record back and checks the reply either
 * as an integer or as normalised words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BellaLio.App.Helpers;

/// <summary>
/// Builds original, age-appropriate logic puzzles for the Logic Booster lesson.
/// Every puzzle is created at runtime, and the same puzzle is not offered twice in a row.
/// </summary>
public static class LogicBoosterGenerator
{
    /// <summary>
    /// Random.Shared is the process-wide instance, so every generator and Shuffle draw from this
    /// one source.
    /// </summary>
    private static readonly Random Rng = Random.Shared;

    /// <summary>
    /// Holds the text of the puzzle Generate returned last. It starts null, so the first call
    /// accepts any puzzle.
    /// </summary>
    private static string s_lastText;

    //------------------------------------------------------------------
    // Word and fact pools (original wording, classic puzzle ideas)
    //------------------------------------------------------------------
    // (word, meaning)
    private static readonly (string Word, string Meaning)[] s_anagramEasy = new[]
    {
        ("listen", "to pay attention with your ears"),
        ("silent", "making no sound"),
        ("garden", "a place where plants are grown"),
        ("danger", "a chance of harm"),
        ("planet", "a large world that orbits a star"),
        ("stream", "a small flowing river"),
        ("orange", "a round citrus fruit and a colour"),
        ("friend", "a person you like and trust"),
    };

    // (list, odd one out, reason)
    private static readonly (string[] Words, string Odd, string Why)[] s_oddOneOutEasy = new[]
    {
        (new[] { "apple", "banana", "mango", "carrot" }, "carrot", "The others are fruits; a carrot is a vegetable."),
        (new[] { "rose", "tulip", "oak", "lily" }, "oak", "The others are flowers; an oak is a tree."),
        (new[] { "dog", "cat", "cow", "eagle" }, "eagle", "The others are mammals; an eagle is a bird."),
        (new[] { "copper", "gold", "oxygen", "silver" }, "oxygen", "The others are metals; oxygen is a gas."),
        (new[] { "square", "circle", "cube", "triangle" }, "cube", "The others are flat 2D shapes; a cube is 3D."),
        (new[] { "car", "bus", "train", "road" }, "road", "The others are vehicles; a road is what they travel on."),
    };

    // (word containing a hidden animal, the animal)
    private static readonly (string Word, string Animal)[] s_threeLetterEasy = new[]
    {
        ("scattered", "cat"), ("dogma", "dog"), ("henceforth", "hen"),
        ("coward", "cow"), ("owlet", "owl"), ("ratio", "rat"), ("beefy", "bee"),
    };

    // A is to B as C is to ?
    private static readonly (string A1, string A2, string B1, string B2, string[] Ok, string Why)[] s_analogyMedium = new[]
    {
        ("Finger", "Hand", "Leaf", "tree", new[] { "tree", "branch" }, "A finger is part of a hand; a leaf is part of a tree."),
        ("Puppy", "Dog", "Kitten", "cat", new[] { "cat" }, "A puppy is a baby dog; a kitten is a baby cat."),
        ("Hot", "Cold", "Up", "down", new[] { "down" }, "They are opposites: hot/cold, up/down."),
        ("Day", "Night", "Summer", "winter", new[] { "winter" }, "They are opposites: day/night, summer/winter."),
        ("Bee", "Hive", "Bird", "nest", new[] { "nest" }, "A bee lives in a hive; a bird lives in a nest."),
        ("Author", "Book", "Painter", "painting", new[] { "painting", "picture" }, "An author makes a book; a painter makes a painting."),
    };

    // (word, meaning)
    private static readonly (string Word, string Meaning)[] s_anagramMedium = new[]
    {
        ("teacher", "someone who helps you learn"),
        ("picture", "an image or photograph"),
        ("kitchen", "the room where meals are cooked"),
        ("holiday", "a day off for rest or celebration"),
        ("diamond", "a hard, sparkling precious stone"),
        ("journey", "a trip from one place to another"),
    };

    /// <summary>
    /// Both deduction generators copy and shuffle this list, then take the first three or four
    /// names, so it needs at least four distinct names.
    /// </summary>
    private static readonly string[] s_people = { "Ann", "Ben", "Cara", "Dev", "Mia", "Leo", "Zoe", "Sam" };

    // category -> 3 values
    private static readonly (string Category, string[] Values)[] s_ruleDrinks =
    {
        ("drink", new[] { "tea", "coffee", "juice" }),
        ("pet", new[] { "cat", "dog", "fish" }),
        ("sport", new[] { "chess", "tennis", "hockey" }),
        ("colour", new[] { "red", "blue", "green" }),
    };

    /// <summary>
    /// Each category here has four values, one per friend in the four-person deduction, and they
    /// must be distinct for its elimination chain to work.
    /// </summary>
    private static readonly (string Category, string[] Values)[] s_ruleDrinksHard =
    {
        ("drink", new[] { "tea", "coffee", "juice", "milk" }),
        ("pet", new[] { "cat", "dog", "fish", "bird" }),
        ("sport", new[] { "chess", "tennis", "hockey", "cricket" }),
        ("colour", new[] { "red", "blue", "green", "yellow" }),
    };

    //------------------------------------------------------------------
    // Generation
    //------------------------------------------------------------------
    public static Puzzle Generate(string category, string difficulty)
    {
        // The loop below always runs at least once and overwrites this, so the assignment only
        // gives puzzle a definite value before the loop.
        Puzzle puzzle = NumberPuzzle("Easy");
        // Up to ten tries to get text different from the last puzzle; if every try repeats it, the
        // tenth puzzle is returned anyway.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // The category is resolved inside the loop, so a "Mixed" request can land on a
            // different category on each retry.
            string cat = (category ?? "").Trim();
            // Only "Mixed" is matched ignoring case; the switch below compares exact spellings, so
            // "patterns" or any unknown name falls to the default branch.
            if (cat.Length == 0 || cat.Equals("Mixed", StringComparison.OrdinalIgnoreCase))
            {
                string[] cats = { "Patterns", "Numbers", "Words", "Deduction" };
                // Rng.Next(4) yields 0 to 3, one index per listed category.
                cat = cats[Rng.Next(cats.Length)];
            }

            string diff = NormalizeDifficulty(difficulty);
            switch (cat)
            {
                case "Patterns": puzzle = PatternPuzzle(diff); break;
                case "Numbers": puzzle = NumberPuzzle(diff); break;
                case "Words": puzzle = WordPuzzle(diff); break;
                case "Deduction": puzzle = DeductionPuzzle(diff); break;
                // Unrecognised categories produce number puzzles.
                default: puzzle = NumberPuzzle(diff); break;
            }

            // Ordinal comparison of the full text; a repeat only happens when numbers and wording
            // all coincide.
            if (!string.Equals(puzzle.Text, s_lastText, StringComparison.Ordinal)) break;
        }

        // Recorded after the loop, so the next call avoids whatever was actually returned, even a
        // repeat.
        s_lastText = puzzle.Text;
        return puzzle;
    }

    private static string NormalizeDifficulty(string d)
    {
        string diff = (d ?? "").Trim();
        // Trimmed and compared ignoring case, so " hard " gives "Hard".
        if (diff.Equals("Hard", StringComparison.OrdinalIgnoreCase)) return "Hard";
        if (diff.Equals("Medium", StringComparison.OrdinalIgnoreCase)) return "Medium";
        // Null, blank or any other value counts as Easy, which is why the choosers only test
        // "Easy" and "Medium" and send everything else to their hard branch.
        return "Easy";
    }

    //------------------------------------------------------------------
    // PATTERNS - sequences you have to predict.
    //------------------------------------------------------------------

    private static Puzzle PatternPuzzle(string diff)
    {
        // Easy has one generator, Medium picks one of three and Hard one of seven, each with equal
        // chance.
        return diff switch
        {
            "Easy" => Pat_EvenSeq(),
            "Medium" => Rng.Next(3) switch { 0 => Pat_MultiplySeq(), 1 => Pat_GrowingGaps(), _ => Pat_SquarePlus() },
            _ => Rng.Next(7) switch
            {
                0 => Pat_Cubes(),
                1 => Pat_DiagonalSequence(),
                2 => Pat_TwoInterleaved(),
                3 => Pat_BracketSequence(),
                4 => PrimeSeqPrimes(),
                5 => Pat_Fibonacci2(),
                _ => Pat_ThreeTimesMinus2(),
            },
        };
    }

    // ---- Easy ----
    private static Puzzle Pat_EvenSeq()
    {
        // Rng.Next(a, b) excludes b, so start is 1 to 9 and step is 2 to 5.
        int start = Rng.Next(1, 10);
        int step = Rng.Next(2, 6);
        var t = new[] { start, start + step, start + 2 * step, start + 3 * step };
        // Example: start 4, step 3 shows 4, 7, 10, 13 and the answer is 16.
        int next = start + 4 * step;
        return SeqPuzzle(t, next, "Look at the gap between each pair of numbers.",
            $"Each term goes up by {step}, so after {t[^1]} comes {next}.");
    }

    // ---- Medium ----
    private static Puzzle Pat_MultiplySeq()
    {
        // start 1 to 3 and multiplier 2 or 3 keep the answer at most 3 × 3⁴ = 243.
        int start = Rng.Next(1, 4);
        int mult = Rng.Next(2, 4);
        var t = new[] { start, start * mult, start * mult * mult, start * mult * mult * mult };
        // Example: start 2, multiplier 3 shows 2, 6, 18, 54 and the answer is 162.
        int next = start * mult * mult * mult * mult;
        return SeqPuzzle(t, next, "Each number is multiplied by the same value.",
            $"Each term is multiplied by {mult}, so {t[^1]} × {mult} = {next}.");
    }

    private static Puzzle Pat_GrowingGaps()
    {
        int gap = Rng.Next(1, 4);
        int a = Rng.Next(1, 6);
        int b = a + gap;
        // Each gap is one larger than the previous: with a = 2 and gap = 2 the terms are 2, 4, 7,
        // 11 and the answer e is 16 (differences 2, 3, 4, 5).
        int c = b + gap + 1;
        int d = c + gap + 2;
        int e = d + gap + 3;
        var t = new[] { a, b, c, d };
        return SeqPuzzle(t, e, "The gaps between numbers grow by one each step.",
            $"The differences are {gap}, {gap + 1}, {gap + 2}, {gap + 3}, so the next term is {e}.");
    }

    private static Puzzle Pat_SquarePlus()
    {
        int offset = Rng.Next(0, 4);
        int start = Rng.Next(1, 4);
        // Not static because it captures offset; every term is shifted by the same amount.
        int Sq(int n) => n * n + offset;
        var t = new[] { Sq(start), Sq(start + 1), Sq(start + 2), Sq(start + 3) };
        // Example: start 2, offset 1 shows 5, 10, 17, 26 and the answer is 37.
        int next = Sq(start + 4);
        // With offset 0 the explanation shows plain "n²" instead of "n² + 0".
        string formula = offset > 0 ? $"n² + {offset}" : "n²";
        return SeqPuzzle(t, next, "Think about square numbers.",
            $"Each term is {formula} for consecutive n, so the next is {next}.");
    }

    // ---- Hard ----
    private static Puzzle Pat_Fibonacci2()
    {
        int a = Rng.Next(2, 6);
        // b may be smaller than a (for example 5, 3), yet each term is still the sum of the two
        // before it.
        int b = Rng.Next(3, 8);
        int c = a + b;
        int d = b + c;
        int e = c + d;
        // Example: a 2, b 3 shows 2, 3, 5, 8, 13 and the answer is 21.
        int f = d + e;
        return SeqPuzzle(new[] { a, b, c, d, e }, f, "Add the two previous numbers to get the next one.",
            $"Each term is the sum of the two before it: {d} + {e} = {f}.");
    }

    private static Puzzle Pat_ThreeTimesMinus2()
    {
        int a = Rng.Next(3, 7);
        int b = a * 3 - 2;
        int c = b * 3 - 2;
        int d = c * 3 - 2;
        int e = d * 3 - 2;
        // Example: a 3 shows 3, 7, 19, 55, 163 and the answer is 487; the largest start, 6, gives
        // 1216.
        int f = e * 3 - 2;
        return SeqPuzzle(new[] { a, b, c, d, e }, f, "Each step multiplies by 3, then subtracts 2.",
            $"The rule is × 3 then − 2, so {e} × 3 − 2 = {f}.");
    }

    private static Puzzle Pat_Cubes()
    {
        int start = Rng.Next(1, 4);
        static int Cube(int n) => n * n * n;
        // Five terms are shown; with start 1 to 3 the answer is at most 8³ = 512.
        var t = new[] { Cube(start), Cube(start + 1), Cube(start + 2), Cube(start + 3), Cube(start + 4) };
        int next = Cube(start + 5);
        return SeqPuzzle(t, next, "Think about cube numbers (n × n × n).",
            $"Each term is n³ for consecutive n, so the next is {start + 5}³ = {next}.");
    }

    private static Puzzle Pat_DiagonalSequence()
    {
        int start = Rng.Next(1, 4);
        // Computes n × (n + 1): start 1 gives 2, 6, 12, 20, 30 and the answer 42.
        static int Triangle(int n) => n * (n + 1);
        var t = new[] { Triangle(start), Triangle(start + 1), Triangle(start + 2), Triangle(start + 3), Triangle(start + 4) };
        int next = Triangle(start + 5);
        return SeqPuzzle(t, next, "Each term is n × (n + 1) for consecutive n.",
            $"The next is {start + 5} × {start + 6} = {next}.");
    }

    private static Puzzle Pat_TwoInterleaved()
    {
        int a = Rng.Next(2, 6);
        int aStep = Rng.Next(2, 5);
        int b = Rng.Next(10, 20);
        int bStep = Rng.Next(3, 7);
        // Six terms alternate between two arithmetic runs, so the seventh, the answer, belongs to
        // the run that starts with a.
        var t = new[] { a, b, a + aStep, b + bStep, a + 2 * aStep, b + 2 * bStep };
        // Example: a 3, step 2, b 12, step 4 shows 3, 12, 5, 16, 7, 20 and the answer is 9.
        int next = a + 3 * aStep;
        return SeqPuzzle(t, next, "Two sequences are woven together — read every other number.",
            $"The 1st, 3rd, 5th… terms go {a}, {a + aStep}, {a + 2 * aStep}, {next} (step {aStep}), so the next term is {next}.");
    }

    private static Puzzle Pat_BracketSequence()
    {
        int start = Rng.Next(2, 5);
        int[] t = new int[5];
        t[0] = start;
        // Each term is double the previous minus 1: start 3 gives 3, 5, 9, 17, 33.
        for (int i = 1; i < 5; i++) t[i] = t[i - 1] * 2 - 1;
        // Continuing that example, the answer is 33 × 2 − 1 = 65.
        int next = t[4] * 2 - 1;
        return SeqPuzzle(t, next, "Each term is double the one before, minus 1.",
            $"{t[4]} × 2 − 1 = {next}.");
    }

    private static Puzzle PrimeSeqPrimes()
    {
        int[] primes = { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 };
        // start is 0 to 6, so start + 5 reaches at most index 11, the last of the twelve primes.
        int start = Rng.Next(0, primes.Length - 5);
        var t = new[] { primes[start], primes[start + 1], primes[start + 2], primes[start + 3], primes[start + 4] };
        // Example: start 2 shows 5, 7, 11, 13, 17 and the answer is 19.
        int next = primes[start + 5];
        return SeqPuzzle(t, next, "These are special numbers with exactly two factors: 1 and themselves.",
            $"They are consecutive prime numbers, so the next prime after {t[^1]} is {next}.");
    }

    /// <summary>
    /// Every sequence generator ends here: the terms are joined with commas and followed by "?",
    /// and the single accepted answer is the decimal form of next, graded numerically.
    /// </summary>
    private static Puzzle SeqPuzzle(int[] terms, int next, string hint, string explain)
    {
        return new Puzzle(
            Text: "What number comes next in this sequence?\n\n" + string.Join(", ", terms) + ", ?",
            Hint: hint,
            Answer: next.ToString(),
            Accept: new[] { next.ToString() },
            Explanation: explain,
            Numeric: true);
    }

    //------------------------------------------------------------------
    // NUMBERS - word problems and number puzzles.
    //------------------------------------------------------------------
    private static Puzzle NumberPuzzle(string diff)
    {
        // Easy has one generator, Medium picks one of two and Hard one of six.
        return diff switch
        {
            "Easy" => Num_IncreasedTimes(),
            "Medium" => Rng.Next(2) == 0 ? Num_TwoStep() : Num_ConsecutiveThree(),
            _ => Rng.Next(6) switch
            {
                0 => Num_MultiplyBack(),
                1 => Num_ConsecutiveFive(),
                2 => Num_AgeRiddle(),
                3 => Num_RemainderToSum(),
                4 => Num_SmallestCombination(),
                _ => Num_SumAndProduct(),
            },
        };
    }

    private static Puzzle Num_IncreasedTimes()
    {
        int n = Rng.Next(3, 20);
        int add = Rng.Next(2, 10);
        // n is 3 to 19 and add 2 to 9; the answer is total − add.
        int total = n + add;
        return new Puzzle(
            Text: $"A number increased by {add} gives {total}. What is the number?",
            Hint: "Work backwards by subtracting.",
            Answer: $"{n}",
            Accept: new[] { $"{n}" },
            Explanation: $"{total} − {add} = {n}.",
            Numeric: true);
    }

    private static Puzzle Num_TwoStep()
    {
        int n = Rng.Next(2, 12);
        int times = Rng.Next(2, 5);
        int add = Rng.Next(1, 10);
        // Example: 3 × 7 + 4 = 25, and the reverse is (25 − 4) ÷ 3 = 7.
        int result = times * n + add;
        return new Puzzle(
            Text: $"{times} times a number, plus {add}, equals {result}. What is the number?",
            Hint: "Subtract " + add + " first, then divide by " + times + ".",
            Answer: $"{n}",
            Accept: new[] { $"{n}" },
            Explanation: $"({result} − {add}) ÷ {times} = {n}.",
            Numeric: true);
    }

    private static Puzzle Num_ConsecutiveThree()
    {
        int k = Rng.Next(5, 20);
        // The sum of k − 1, k, k + 1 is 3k. Example: k 10 gives sum 30 and answer 11.
        int sum = 3 * k;
        int largest = k + 1;
        return new Puzzle(
            Text: $"Three consecutive whole numbers add up to {sum}. What is the largest of the three?",
            Hint: "Divide the sum by 3 to find the middle number.",
            Answer: $"{largest}",
            Accept: new[] { $"{largest}" },
            Explanation: $"The middle number is {sum} ÷ 3 = {k}, so the three are {k - 1}, {k}, {k + 1}. The largest is {largest}.",
            Numeric: true);
    }

    private static Puzzle Num_MultiplyBack()
    {
        int n = Rng.Next(11, 40);
        int times = Rng.Next(3, 8);
        int sub = Rng.Next(5, 30);
        // times × n is at least 33 and sub at most 29, so result is always positive. Example: 4 ×
        // 15 − 10 = 50, and (50 + 10) ÷ 4 = 15.
        int result = times * n - sub;
        return new Puzzle(
            Text: $"Think of a number. Multiply it by {times}, then subtract {sub}, and the result is {result}. What was the original number?",
            Hint: $"Reverse the steps: add {sub} back, then divide by {times}.",
            Answer: $"{n}",
            Accept: new[] { $"{n}" },
            Explanation: $"({result} + {sub}) ÷ {times} = {n}.",
            Numeric: true);
    }

    private static Puzzle Num_ConsecutiveFive()
    {
        int k = Rng.Next(20, 61);
        // The five numbers centre on k, so the sum is 5k and the largest is k + 2. Example: k 30
        // gives 150 and answer 32.
        int sum = 5 * k;
        int largest = k + 2;
        return new Puzzle(
            Text: $"Five consecutive whole numbers add up to {sum}. What is the largest of the five?",
            Hint: "Divide the sum by 5 to find the middle number.",
            Answer: $"{largest}",
            Accept: new[] { $"{largest}" },
            Explanation: $"Middle = {sum} ÷ 5 = {k}, so the five are {k - 2}, {k - 1}, {k}, {k + 1}, {k + 2}. The largest is {largest}.",
            Numeric: true);
    }

    private static Puzzle Num_AgeRiddle()
    {
        int sara = Rng.Next(8, 31);
        int gap = Rng.Next(4, 13);
        int ravi = sara + gap;
        // total − gap is always twice Sara's age, so the halving in the explanation is exact.
        // Example: Sara 10, gap 5 gives total 25 and Ravi 15.
        int total = ravi + sara;
        return new Puzzle(
            Text: $"Ravi is {gap} years older than Sara. Together their ages add up to {total}. How old is Ravi?",
            Hint: "Subtract the age gap from the total, split the rest equally, then add the gap back.",
            Answer: $"{ravi}",
            Accept: new[] { $"{ravi}" },
            Explanation: $"Sara is ({total} − {gap}) ÷ 2 = {sara}; Ravi is {sara} + {gap} = {ravi}.",
            Numeric: true);
    }

    // Integer number theory helpers
    private static int Gcd(int a, int b)
    {
        // Euclid's algorithm: replaces (a, b) with (b, a mod b) until b is zero, leaving the
        // greatest common divisor in a. Example: (12, 8) → (8, 4) → (4, 0) gives 4.
        while (b != 0)
        {
            int t = b;
            b = a % b;
            a = t;
        }
        return a;
    }

    /// <summary>
    /// Divides before multiplying to keep the intermediate value small. Example: 6 and 4 give 6 / 2
    /// × 4 = 12.
    /// </summary>
    private static int Lcm(int a, int b) => a / Gcd(a, b) * b;

    private static Puzzle Num_Lcm()
    {
        int a = Rng.Next(3, 8);
        int b = Rng.Next(3, 10);
        while (b == a) b = Rng.Next(3, 10);
        int l = Lcm(a, b);
        int start = Rng.Next(80, 240);
        int answer = (start / l + 1) * l;
        return new Puzzle(
            Text: $"What is the smallest number greater than {start} that is divisible by both {a} and {b}?",
            Hint: $"First find the smallest number both {a} and {b} divide into, then step past {start}.",
            Answer: $"{answer}",
            Accept: new[] { $"{answer}" },
            Explanation: $"{a} and {b} both divide multiples of {l}; the first multiple of {l} greater than {start} is {answer}.",
            Numeric: true);
    }

    private static Puzzle Num_SmallestCombination()
    {
        int n = Rng.Next(6, 11);
        int k = Rng.Next(2, 5);
        // C(n, k) = n! / (k! (n-k)!)
        int combos = 1;
        // Multiplicative form of C(n, k): after step i, combos equals C(n, i + 1), so every
        // division is exact. Example: n 6, k 3 goes 6, 15, 20. The largest case, C(10, 4), is 210.
        for (int i = 0; i < k; i++) combos = combos * (n - i) / (i + 1);
        return new Puzzle(
            Text: $"A club has {n} members. How many different teams of {k} people can be formed? (Order does not matter.)",
            Hint: $"Use combinations: C({n}, {k}) = {n}! / ({k}! × {n - k}!).",
            Answer: $"{combos}",
            Accept: new[] { $"{combos}" },
            Explanation: $"C({n}, {k}) = {combos}.",
            Numeric: true);
    }

    private static Puzzle Num_SumAndProduct()
    {
        // a is 8 to 24 and b is 3 to 11, so either may be larger, or they may be equal; Max and
        // Min pick the answer and the smaller partner.
        int a = Rng.Next(8, 25);
        int b = Rng.Next(3, 12);
        int sum = a + b;
        // Example: a 12, b 5 gives sum 17, product 60 and answer 12.
        int product = a * b;
        return new Puzzle(
            Text: $"Two positive whole numbers add up to {sum} and multiply to {product}. What is the larger number?",
            Hint: "Find two factors of the product that add to the given sum.",
            Answer: $"{Math.Max(a, b)}",
            Accept: new[] { $"{Math.Max(a, b)}" },
            Explanation: $"The numbers are {Math.Min(a, b)} and {Math.Max(a, b)}; the larger is {Math.Max(a, b)}.",
            Numeric: true);
    }

    private static Puzzle Num_RemainderToSum()
    {
        int divisor = Rng.Next(7, 14);
        // divisor is 7 to 13 and extra is 2 to divisor − 2, so extra is always smaller than
        // divisor.
        int extra = Rng.Next(2, divisor - 1);
        int value = Rng.Next(40, 180);
        // Reducing value first gives the same answer as reducing value + extra. Example: value 50,
        // divisor 9, extra 4 gives rem 5 and answer (5 + 4) mod 9 = 0.
        int rem = value % divisor;
        return new Puzzle(
            Text: $"First find the remainder when {value} is divided by {divisor}. Then use it to answer: what is ({value} + {extra}) mod {divisor}?",
            Hint: $"Find n mod m, then add a and reduce modulo m again.",
            Answer: $"{(rem + extra) % divisor}",
            Accept: new[] { $"{(rem + extra) % divisor}" },
            Explanation: $"{value} = {divisor}×{value / divisor} + {rem}, so ({rem} + {extra}) mod {divisor} = {(rem + extra) % divisor}.",
            Numeric: true);
    }

    //------------------------------------------------------------------
    // WORDS - anagrams, analogies, odd one out, hidden words and letter patterns.
    //------------------------------------------------------------------
    private static Puzzle WordPuzzle(string diff)
    {
        // Easy is always an easy-pool anagram; Medium picks odd one out or hidden animal; Hard
        // picks analogy, medium-pool anagram or letter pattern.
        return diff switch
        {
            "Easy" => Word_Anagram(false),
            "Medium" => Rng.Next(2) == 0 ? Word_OddOneOut() : Word_HiddenAnimal(),
            _ => Rng.Next(3) switch { 0 => Word_Analogy(), 1 => Word_AnagramMedium(), _ => Word_LetterPattern() },
        };
    }

    private static Puzzle Word_Analogy()
    {
        // Answer shows the main word, while Accept allows every listed alternative, so "branch" is
        // also correct for the leaf pair.
        var item = s_analogyMedium[Rng.Next(s_analogyMedium.Length)];
        return new Puzzle(
            Text: $"Complete the analogy:\n\n{item.A1} is to {item.A2} as {item.B1} is to ___ ?",
            Hint: "Work out how the first pair is related, then apply the same link.",
            Answer: item.B2,
            Accept: item.Ok.Select(s => s.ToLowerInvariant()).ToArray(),
            Explanation: item.Why,
            Numeric: false);
    }

    private static Puzzle Word_Anagram(bool medium)
    {
        // medium chooses between the two word pools and also changes the hint text.
        var pool = medium ? s_anagramMedium : s_anagramEasy;
        var item = pool[Rng.Next(pool.Length)];
        // The scrambled letters are shown in upper case; the answer is compared after
        // normalisation, so case does not matter.
        string scrambled = Scramble(item.Word);
        return new Puzzle(
            Text: $"Unscramble these letters to make a word: {scrambled.ToUpperInvariant()}\n\nClue: {item.Meaning}.",
            Hint: medium ? "Look for common letter pairs to get started." : "Try moving the letters around out loud.",
            Answer: item.Word,
            Accept: new[] { item.Word.ToLowerInvariant() },
            Explanation: $"The word is \"{item.Word}\".",
            Numeric: false);
    }

    private static Puzzle Word_AnagramMedium() => Word_Anagram(true);

    private static Puzzle Word_LetterPattern()
    {
        int start = Rng.Next(0, 12);
        var t = new[] { Letter(start), Letter(start + 2), Letter(start + 4), Letter(start + 6) };
        char next = Letter(start + 8);
        return new Puzzle(
            Text: "Which letter comes next?\n\n" + string.Join(", ", t) + ", ?",
            Hint: "Look at how many letters are skipped each time.",
            Answer: next.ToString(),
            Accept: new[] { char.ToLowerInvariant(next).ToString() },
            Explanation: $"Each step skips one letter, so after {t[^1]} comes {next}.",
            Numeric: false);
    }

    private static Puzzle Word_OddOneOut()
    {
        var item = s_oddOneOutEasy[Rng.Next(s_oddOneOutEasy.Length)];
        // Shuffles a copy so the static pool keeps its order.
        var shuffled = item.Words.ToArray();
        Shuffle(shuffled);
        // Shuffling means the odd word does not always appear in the same position.
        return new Puzzle(
            Text: "Which word is the odd one out?\n\n" + string.Join(", ", shuffled),
            Hint: "Sort them into groups and find the one that does not fit.",
            Answer: item.Odd,
            Accept: new[] { item.Odd.ToLowerInvariant() },
            Explanation: item.Why,
            Numeric: false);
    }

    private static Puzzle Word_HiddenAnimal()
    {
        // The word is shown upper case and the animal is accepted in lower case; grading
        // lowercases the reply, so either case passes.
        var item = s_threeLetterEasy[Rng.Next(s_threeLetterEasy.Length)];
        return new Puzzle(
            Text: "A small animal is hidden inside this word. Find it:\n\n" + item.Word.ToUpperInvariant(),
            Hint: "Read the letters in order and look for a short animal name.",
            Answer: item.Animal,
            Accept: new[] { item.Animal.ToLowerInvariant() },
            Explanation: $"\"{item.Animal}\" is hidden inside \"{item.Word}\".",
            Numeric: false);
    }

    private static string Scramble(string w)
    {
        var chars = w.ToCharArray();
        // Each pass reshuffles the same array, so arrangements build on the previous one.
        for (int i = 0; i < 8; i++)
        {
            Shuffle(chars);
            string s = new string(chars);
            // Compared ignoring case so a shuffle that only reproduces the word is rejected.
            if (!s.Equals(w, StringComparison.OrdinalIgnoreCase)) return s;
        }
        // Reached only if all eight shuffles reproduced the word; that arrangement is returned as
        // it stands.
        return new string(chars);
    }

    //------------------------------------------------------------------
    // DEDUCTION - who-likes-what logic.
    //------------------------------------------------------------------
    private static Puzzle DeductionPuzzle(string diff)
    {
        // Only Hard gets the four-person puzzle; Easy and Medium share the three-person one.
        return diff == "Hard" ? Ded_Grid4() : Ded_RuleDeduce();
    }

    // 3-person deduction: direct fact + indirect elimination.
    private static Puzzle Ded_RuleDeduce()
    {
        // Copied before shuffling so the static name list stays unchanged; the first three names
        // become the friends.
        var people = s_people.ToArray();
        Shuffle(people);
        string a = people[0], b = people[1], c = people[2];
        var category = s_ruleDrinks[Rng.Next(s_ruleDrinks.Length)];
        // Shuffled values decide which value is stated directly and which one is ruled out.
        var values = category.Values.ToArray();
        Shuffle(values);
        string valA = values[0], valB = values[1], valC = values[2];

        // With three values, clue 1 fixes valA for a and clue 2 removes valC from b, so b can only
        // have valB and c takes valC.
        var clues = new List<string>
        {
            $"1. {a} likes {valA}.",
            $"2. {b} does not like {valC}.",
        };
        string catText = category.Category;
        string statement =
            $"Three friends — {a}, {b} and {c} — each have a different favourite {catText} " +
            $"({valA}, {valB}, {valC}).\n\n" + string.Join("\n", clues) +
            $"\n\nWhat is {b}'s favourite {catText}?";

        // The answer is always the value the two clues force onto b.
        string ans = valB;
        string why =
            $"{a} likes {valA} (clue 1). {b} cannot like {valC} (clue 2) or {valA} (already taken), so {b} likes {valB}. " +
            $"That leaves {valC} for {c}.";
        return new Puzzle(
            Text: statement,
            Hint: "Start from the direct clue, then rule out options for " + b + ".",
            Answer: ans,
            Accept: new[] { ans.ToLowerInvariant() },
            Explanation: why,
            Numeric: false);
    }

    // 4-person deduction: three clues, each narrowing the options.
    private static Puzzle Ded_Grid4()
    {
        // Copied before shuffling for the same reason as the three-person puzzle; four names are
        // needed here.
        var people = s_people.ToArray();
        Shuffle(people);
        string a = people[0], b = people[1], c = people[2], d = people[3];
        var item = s_ruleDrinksHard[Rng.Next(s_ruleDrinksHard.Length)];
        var values = item.Values.ToArray();
        Shuffle(values);
        string x = values[0], y = values[1], z = values[2], w = values[3];

        // Generate clues consistent with a solution where each person's value is unique.
        // A -> x, B -> not z, not x, not w -> y, C -> not w, not x, not y -> z, D -> w.
        var clues = new List<string>
        {
            $"1. {a} likes {x}.",
            $"2. {b} does not like {z} or {w}.",
            $"3. {c} does not like {w}.",
        };
        string catText = item.Category;
        string statement =
            $"Four friends — {a}, {b}, {c} and {d} — each have a different favourite {catText} " +
            $"({x}, {y}, {z}, {w}).\n\n" + string.Join("\n", clues) +
            $"\n\nWhat is {c}'s favourite {catText}?";

        // The question asks about c, whose value is fixed only after b has been fixed.
        string ans = z;
        string why =
            $"{a} likes {x} (clue 1). {b} cannot like {z}, {w} (clue 2) or {x} (taken), so {b} likes {y}. " +
            $"{c} cannot like {w} (clue 3), and {x}, {y} are taken, so {c} likes {z}. That leaves {w} for {d}.";
        // The answer is accepted in lower case; GradeWord normalises the reply before comparing.
        return new Puzzle(
            Text: statement,
            Hint: $"Work in order: use the direct clue, then eliminate options for {b}, then for {c}.",
            Answer: ans,
            Accept: new[] { ans.ToLowerInvariant() },
            Explanation: why,
            Numeric: false);
    }

    //------------------------------------------------------------------
    // Grading
    //------------------------------------------------------------------
    public static GradeResult Grade(Puzzle puzzle, string userAnswer)
    {
        // The Numeric flag set by each generator picks the grading mode.
        bool ok = puzzle.Numeric
            ? GradeNumeric(puzzle, userAnswer)
            : GradeWord(puzzle, userAnswer);

        // The expected answer and explanation are returned whether or not the reply was correct.
        return new GradeResult(ok, puzzle.Answer, puzzle.Explanation);
    }

    private static bool GradeNumeric(Puzzle p, string input)
    {
        string cleaned = Regex.Match(input ?? "", @"-?\d+").Value;
        // Empty or too large to fit an int makes TryParse fail, so the answer is marked wrong.
        if (!int.TryParse(cleaned, out int user)) return false;
        // Compares as integers, so "016" matches 16.
        return int.TryParse(p.Answer, out int expected) && user == expected;
    }

    private static bool GradeWord(Puzzle p, string input)
    {
        // A reply that is null, blank or only punctuation normalises to empty and is rejected at
        // once.
        string norm = Normalise(input);
        if (norm.Length == 0) return false;
        // Splitting lets a single-word variant match inside a longer reply: "it's a cat" becomes
        // tokens it, s, a, cat.
        string[] tokens = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (string variant in p.Accept)
        {
            // Variants are normalised the same way as the reply, so stored case and punctuation do
            // not matter.
            string vNorm = Normalise(variant);
            if (vNorm.Length == 0) continue;
            if (norm == vNorm) return true;
            // Token matching only helps single-word variants; a variant with spaces must match the
            // whole reply.
            if (tokens.Contains(vNorm)) return true;
        }
        return false;
    }

    private static string Normalise(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Lowercases, then turns every character other than a to z, digits and whitespace into a
        // space, so "Tree!" becomes "tree " and accented letters become spaces.
        string letters = Regex.Replace(text.Trim().ToLowerInvariant(), @"[^a-z0-9\s]", " ");
        // Collapses runs of whitespace and trims. Example: "  big   dog. " becomes "big dog".
        return Regex.Replace(letters, @"\s+", " ").Trim();
    }

    //------------------------------------------------------------------
    // Helpers
    //------------------------------------------------------------------
    internal static char Letter(int n) => (char)('A' + n);

    /// <summary>
    /// Fisher–Yates shuffle in place: each position from the end is swapped with a random index at
    /// or before it.
    /// </summary>
    private static void Shuffle<T>(T[] arr)
    {
        for (int i = arr.Length - 1; i > 0; i--)
        {
            // Rng.Next(i + 1) gives 0 to i, so an element can stay where it is.
            int j = Rng.Next(i + 1);
            (arr[i], arr[j]) = (arr[j], arr[i]);
        }
    }

    //------------------------------------------------------------------
    // Types
    //------------------------------------------------------------------
    public sealed record Puzzle(
        string Text,
        string Hint,
        string Answer,
        IReadOnlyList<string> Accept,
        string Explanation,
        bool Numeric);

    /// <summary>
    /// Returned by Grade: whether the reply was accepted, plus the puzzle's answer and explanation
    /// for display.
    /// </summary>
    public sealed record GradeResult(bool Correct, string Answer, string Explanation);
}
