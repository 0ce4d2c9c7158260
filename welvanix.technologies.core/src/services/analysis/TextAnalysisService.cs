/*
 * Estimates the language of a text and extracts weighted keywords from it with one RAKE scorer per
 * language. Load reads every *.txt file in the installation's res/stopWords folder. It takes each
 * file name as a language code and turns the file's stop words into one alternation regex, used
 * both for language estimation and by a new Rake. EstimateLanguage counts each language's pattern
 * matches in parallel and picks the highest count. The keyword methods then look up the Rake for
 * the given or estimated language, so Load must have filled both tables before they are called.
 */
namespace welvanix.technologies.core.services.analysis
{
	using welvanix.core.framework.attributes;
	using welvanix.core.framework.constants.services;
	using welvanix.core.framework.interfaces.environment;
	using welvanix.core.framework.interfaces.io;
	using welvanix.core.framework.services;
	using welvanix.technologies.core.data;
	using welvanix.technologies.core.interfaces.analysis;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;

	public sealed class TextAnalysisService : Service, ITextAnalysis
	{
		/// <summary>
		/// Splits text into sentences and cuts sentences into candidate phrases at stop words. It
		/// scores each word by degree divided by frequency and each phrase by the sum of its word
		/// scores.
		/// </summary>
		private sealed class Rake
		{
			private readonly int maxWordsLength;

			private readonly int minCharLength;

			private readonly double minKeywordFrequency;

			private readonly string stopWordsPattern;

			public Rake(string stopWordsPattern = null, int minCharLength = 1, int maxWordsLength = 5, double minKeywordFrequency = 1)
			{
				this.minCharLength = minCharLength;
				this.maxWordsLength = maxWordsLength;
				this.minKeywordFrequency = minKeywordFrequency;
				this.stopWordsPattern = stopWordsPattern;
			}

			public Dictionary<string, double> ExtractKeywords(string text)
			{
				var sentenceList = splitSentences(text);
				var phraseList = generateCandidateKeywords(sentenceList, this.stopWordsPattern, this.minCharLength, this.maxWordsLength);
				var wordScores = calculateWordScores(phraseList);
				return generateCandidateKeywordScores(phraseList, wordScores, this.minKeywordFrequency)
						// Usually descending order
						.OrderByDescending(pair => pair.Value)
						.ToDictionary(pair => pair.Key, pair => pair.Value);
			}

			private Dictionary<string, double> generateCandidateKeywordScores(IList<string> phraseList, Dictionary<string, double> wordScores, double minKeywordFrequency)
			{
				var keywordCandidates = new Dictionary<string, double>();
				foreach (var phrase in phraseList)
				{
					// A phrase occurring fewer times than minKeywordFrequency, by exact match over
					// the whole list, is dropped, and values of 1 or less skip the check. With 3,
					// a phrase seen twice is skipped.
					if (minKeywordFrequency > 1 && phraseList.Count(s => s.Equals(phrase)) < minKeywordFrequency)
						continue;
					if (!keywordCandidates.ContainsKey(phrase))
						keywordCandidates[phrase] = 0;
					// Every word is present in wordScores because both methods split phrases with
					// the same separateWords rules. A repeated phrase is scored to the same value
					// each time.
					var candidateScore = separateWords(phrase, 0).Sum(word => wordScores[word]);
					keywordCandidates[phrase] = candidateScore;
				}
				return keywordCandidates;
			}

			private Dictionary<string, double> calculateWordScores(IEnumerable<string> phraseList)
			{
				var wordFrequency = new Dictionary<string, double>();
				var wordDegree = new Dictionary<string, double>();
				foreach (var phrase in phraseList)
				{
					var wordList = separateWords(phrase, 0);
					// Each word's degree gains the number of other words in its phrase, so in
					// 'deep neural network' each word adds 2.
					var wordListLength = wordList.Count - 1;

					foreach (var word in wordList)
					{
						if (!wordFrequency.ContainsKey(word))
							wordFrequency[word] = 0;
						wordFrequency[word] = wordFrequency[word] + 1;
						if (!wordDegree.ContainsKey(word))
							wordDegree[word] = 0;
						wordDegree[word] = wordDegree[word] + wordListLength;
					}
				}

				// Adding frequency makes each word count itself, so degree equals co-occurrences
				// plus frequency.
				foreach (var item in wordFrequency)
					wordDegree[item.Key] = wordDegree[item.Key] + wordFrequency[item.Key];

				var wordScore = new Dictionary<string, double>();
				foreach (var item in wordFrequency)
				{
					if (!wordScore.ContainsKey(item.Key))
						wordScore[item.Key] = 0;
					// If 'neural' appears once in 'deep neural network' and once alone, its
					// frequency is 2 and its degree is 2 + 0 + 2 = 4, giving a score of 2.
					wordScore[item.Key] = wordDegree[item.Key] / (wordFrequency[item.Key] * 1.0);
				}

				return wordScore;
			}

			private IList<string> separateWords(string phrase, int minWordReturnSize)
			{
				// Splits on every character except ASCII letters, digits, '_', '+', '-' and '/'.
				// Tokens that parse as numbers, such as '42' or '-2', are dropped.
				var splitter = new Regex("[^a-zA-Z0-9_\\+\\-/]", RegexOptions.Compiled);
				var words = new List<string>();
				foreach (var word in splitter.Split(phrase))
				{
					var current = word.Trim().ToLowerInvariant();
					if (!string.IsNullOrWhiteSpace(current) && current.Length > minWordReturnSize && !this.isNumber(current))
						words.Add(current);
				}

				return words;
			}

			private bool isNumber(string word) => float.TryParse(word, out _);

			private IList<string> generateCandidateKeywords(IEnumerable<string> sentenceList, string stopWordsPattern, int minCharLength, int maxWordsLength)
			{
				var phrases = new List<string>();
				foreach (var sentence in sentenceList)
				{
					// Each stop-word match becomes '|', so the runs between stop words remain as
					// phrases. With stop words 'the' and 'on', 'the cat sat on the mat' yields
					// 'cat sat' and 'mat'.
					var tmp = Regex.Replace(sentence.Trim().ToLowerInvariant(), stopWordsPattern, "|");
					foreach (var phrase in tmp.Split('|'))
					{
						var current = phrase.Trim();
						if (!string.IsNullOrWhiteSpace(current) && isAcceptable(current, minCharLength, maxWordsLength))
							phrases.Add(current);
					}
				}

				return phrases;
			}

			private bool isAcceptable(string phrase, int minCharLength, int maxWordsLength)
			{
				// a phrase must have a min length in characters
				if (phrase.Length < minCharLength)
					return false;

				// a phrase must have a max number of words
				var words = phrase.Split(' ');
				if (words.Length > maxWordsLength)
					return false;

				// A phrase needs at least one letter and no more digits than letters, so 'a123'
				// fails and 'ab12' passes.
				var digits = 0;
				var letters = 0;
				for (var i = 0; i < phrase.Length; i++)
				{
					if (char.IsDigit(phrase[i])) digits++;
					if (char.IsLetter(phrase[i])) letters++;
				}

				// a phrase must have at least one letter
				if (letters == 0)
					return false;

				// a phrase must have more letters than digits
				if (digits > letters)
					return false;

				return true;
			}

			private IList<string> splitSentences(string text)
			{
				// Breaks come from brackets, newlines, . ! ? , ; :, tabs, '-', double quotes,
				// parentheses, backslash, apostrophes, U+2019 and U+2013. A hyphenated word
				// therefore ends up in two sentences.
				var splitter = new Regex(@"[\[\]\n.!?,;:\t\-\""\(\)\\\'\u2019\u2013]", RegexOptions.Compiled);
				return splitter.Split(text);
			}
		}

		/// <summary>
		/// Language lookups here ignore case, while the pattern table uses default, case-sensitive
		/// keys.
		/// </summary>
		private readonly Dictionary<string, Rake> languageRakes = new Dictionary<string, Rake>(System.StringComparer.OrdinalIgnoreCase);

		private readonly Dictionary<string, string> languageStopWordPatterns = new Dictionary<string, string>();

		[InjectedService(RunLevel.Load)]
		private IApplicationPath applicationPath;

		[InjectedService(RunLevel.Load)]
		private IFileSystem fileSystem;

		public string EstimateLanguage(string text)
		{
			// The parallel workers share result and maxCount, and every compare-and-write goes
			// through this lock. 'en' stays when nothing matches or no pattern is loaded. On tied
			// counts, whichever language posts first keeps the win.
			object access = new object();
			string result = "en"; // Defaults to English
			int maxCount = 0;

			// For reducing work a language is estimated by using the first maximum characters. "a or the" for hacker language are not good usage to estimate language (because would occur very late...)
			const int maximumCharacters = 8192;
			if (text.Length > maximumCharacters)
				text = text.Substring(0, maximumCharacters);
			
			Parallel.ForEach(this.languageStopWordPatterns, (languageStopWordPattern) => 
				{
					// Matching is case-sensitive against lower-case patterns, and the text is not
					// lowercased, so capitalised stop words are not counted.
					int count = new Regex(languageStopWordPattern.Value).Matches(text).Count;
					// To see which one is the maximum and concurreny safe
					lock (access)
						if (count > maxCount)
						{
							maxCount = count;
							result = languageStopWordPattern.Key;
						}
				});

			return result;
		}

		/// <summary>
		/// The language lookup ignores case and throws KeyNotFoundException when no stop-word file
		/// was loaded for that language.
		/// </summary>
		public KeywordExtractionData ExecuteRapidAutomaticKeywordExtraction(string language, string text) =>
			new KeywordExtractionData() { Language = language, KeywordWeights = this.languageRakes[language].ExtractKeywords(text) };

		public KeywordExtractionData ExecuteRapidAutomaticKeywordExtraction(string text)
		{
			// The fallback 'en' needs an en stop-word file to have been loaded for the lookup
			// below to succeed.
			string language = this.EstimateLanguage(text);
			return new KeywordExtractionData() { Language = language, KeywordWeights = this.languageRakes[language].ExtractKeywords(text) };
		}

		protected override void Load()
		{
			base.Load();
			// Only files at the top level count, and res/stopWords/de.txt registers language 'de'.
			var stopWordsPath = Path.Combine(this.applicationPath.InstallationBinaryPath, "res", "stopWords");
			if (this.fileSystem.DirectoryExists(stopWordsPath))
				foreach (var stopWordsFilePath in this.fileSystem.GetFiles(stopWordsPath, "*.txt", SearchOption.TopDirectoryOnly))
				{
					var language = Path.GetFileNameWithoutExtension(stopWordsFilePath);
					if (!string.IsNullOrEmpty(language))
					{
						var stopWordsPattern = buildStopWordsPattern(stopWordsFilePath);
						this.languageStopWordPatterns[language] = stopWordsPattern;
						// A phrase needs at least 1 character, at most 5 words and at least 3
						// occurrences to be scored.
						this.languageRakes[language] = new Rake(stopWordsPattern, 1, 5, 3);
					}
				}
		}

		private string buildStopWordsPattern(string stopWordsFileName)
		{
			var stopWords = loadStopWords(stopWordsFileName);
			var patterns = new List<string>();
			foreach (var stopWord in stopWords)
			{
				// \b Word boundary
				var pattern = @"\b" + stopWord + @"\b";
				patterns.Add(pattern);
			}

			var stripedString = string.Join("|", patterns).ToLowerInvariant();
			var stopWordsPattern = "(" + stripedString + ")";
			return stopWordsPattern;
		}

		private List<string> loadStopWords(string stopWordsPath)
		{
			var result = new List<string>();

			// Lines are split on '\n' and trimmed, which also removes a trailing '\r'. Blank lines
			// and lines starting with '#' are skipped, and a line holding several space-separated
			// words adds each of them.
			var words =
				from line in this.fileSystem.ReadAllText(stopWordsPath).Split('\n')
					// Trimm string
				let cline = line.Trim()
				where !string.IsNullOrEmpty(cline) && !cline.StartsWith("#")
				select cline;
			foreach (var wordLine in words)
				result.AddRange(wordLine.Split(' '));
			return result;
		}
	}
}
