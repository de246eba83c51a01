/*
 * Holds a list of Rule objects and checks them against a Context, requiring either every rule or
 * at least one to pass, then logs the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Log = Model.Logging.Logger;


namespace Model.RulesEngine {
    public class Rules : PersistentObject {
        // Properties        
        public List<Rule> RulesCollection { get; set; }

        // Constructor

        public Rules() {
            RulesCollection = new List<Rule>();
        }

        public enum Applies {
            All = 0,
            Any = 1
        }

        /// <summary>
        /// Stored as an XML attribute; when it is absent the value stays All, because All is zero.
        /// </summary>
        [XmlAttribute] public Applies Apply { get; set; }

        // Methods

        public bool Test(Context context) {
            // All stops at the first failing rule and Any at the first passing one, so later rules
            // may never run; an empty list gives true under All and false under Any.
            var ok = Apply == Applies.All
                ? RulesCollection.All(rule => rule.Test(context)) 
                : RulesCollection.Any(rule => rule.Test(context));

            Log.LogTrace("Rules (" + Apply + ") " + (ok ? "succeeded" : " failed"), context);
            return ok;
        }

        // Useful functions
        public override string ToString() {
            switch (RulesCollection.Count) {
                case 0:
                    return "Empty";
                case 1:
                    return "1 rule";
                default:
                    return RulesCollection.Count + " rules";
            }
        }
    }
}
