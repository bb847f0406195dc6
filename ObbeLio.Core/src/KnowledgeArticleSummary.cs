/*
 * Record holding an article's key, title, category and summary text.
 */
namespace ObbeLio.Core;

public sealed record KnowledgeArticleSummary(string Key, string Title, string Category, string Summary);
