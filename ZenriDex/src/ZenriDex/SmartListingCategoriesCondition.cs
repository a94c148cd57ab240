/*
 * Defines plain data types with no behaviour of their own. An AI analysis carries a title,
 * description, suggestions, confidence, review notes and item specifics as name-value pairs.
 * Category candidates carry a score, and a category choice carries an ID with notes. An exception
 * type adds an integer status code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenriDex
{
    internal sealed class SmartListAiSpecific
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    internal sealed class SmartListAiAnalysis
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string CategorySearchQuery { get; set; }
        public string StoreCategorySuggestion { get; set; }
        public string ConditionSuggestion { get; set; }
        public string ConditionNotes { get; set; }
        public double Confidence { get; set; }
        public string ReviewNotes { get; set; }
        /// <summary>
        /// Starts as an empty list, so specifics can be added without a null check, though the
        /// setter can still replace it with null.
        /// </summary>
        public List<SmartListAiSpecific> ItemSpecifics { get; set; } = new List<SmartListAiSpecific>();
    }

    /// <summary>
    /// Derives from InvalidOperationException, so a handler catching that base type also catches
    /// this one.
    /// </summary>
    internal sealed class SmartListTransientAiException : InvalidOperationException
    {
        public int StatusCode { get; }

        public SmartListTransientAiException(int statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }

    internal sealed class SmartListCategoryCandidate
    {
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string FullPath { get; set; }
        public double Score { get; set; }
    }

    internal sealed class SmartListCategoryChoice
    {
        public string EbayCategoryId { get; set; }
        public string ReviewNotes { get; set; }
    }
}
