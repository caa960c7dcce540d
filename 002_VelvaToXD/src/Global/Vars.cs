/*
 * Holds two shared keyword lists, for color and for size, each giving Portuguese and English
 * spellings.
 */
using System.Collections.Generic;

namespace VelvaTo.XD.Global
{
    /// <summary>
    /// Armazenar variaveis globais
    /// </summary>
    static class Vars
    {
        /// <summary>
        /// Only the field is readonly; the list itself can still have items added or removed at run
        /// time.
        /// </summary>
        public static readonly List<string> ColorKeywords = new List<string>()
        {
            "cor",
            "color",
            "colour"
        };

        public static readonly List<string> SizeKeywords = new List<string>()
        {
            "tamanho",
            "size",
            "dimension"
        };

    }
}
