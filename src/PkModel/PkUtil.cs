namespace Selmevex.Core.Component.Cad.Parasolid
{
    using System;
    using PK = global::Parasolid.PK;

    /// <summary>
    /// What the translator asks of Parasolid, the kernel inside NX, about the entity behind an NX
    /// object. Each call throws when Parasolid reports an error.
    /// </summary>
    public static class PkUtil
    {
        /// <summary>
        /// The name of the string attribute that carries an entity's id, the same name the
        /// translator gives the NX attribute that carries a part's or component's id.
        /// </summary>
        private const string SelmevexIdAttributeName = "ANARKID";

        /// <summary>
        /// Gets the identifier that Parasolid keeps for an entity from one session to the next.
        /// </summary>
        /// <param name="psTag">The Parasolid tag of the entity.</param>
        /// <returns>The entity's identifier.</returns>
        public static int GetParasolidPersistentId(int psTag)
        {
            int identifier;
            Check(PK.ENTITY_ask_identifier(psTag, out identifier), "PK_ENTITY_ask_identifier", psTag);
            return identifier;
        }

        /// <summary>
        /// Sets the entity's id as a string attribute on the entity.
        /// </summary>
        /// <param name="psTag">The Parasolid tag of the entity.</param>
        /// <param name="value">The id.</param>
        public static void SetSelmevexIdAttribute(int psTag, string value)
        {
            Check(PK.ATTRIB_set_string(psTag, SelmevexIdAttributeName, value), "PK_ATTRIB_set_string", psTag);
        }

        private static void Check(int errorCode, string function, int psTag)
        {
            if (errorCode != 0)
            {
                throw new InvalidOperationException(function + " failed for entity " + psTag + " with Parasolid error " + errorCode + ".");
            }
        }
    }
}
