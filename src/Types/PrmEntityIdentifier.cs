/*
 * Identifies an entity by a Guid and a PrmEntityIdentifierType, plus a PrmEntityBaseIdentifier
 * that records whether the same Guid names a person or a corporation. Extension methods set, test
 * and read each entity type. The patient, provider and user setters mark the base as a person, and
 * the medical service provider, employer and insurance carrier setters mark it as a corporation.
 * Each getter returns Guid.Empty unless the type matches. The constructors that take a uid
 * dispatch through SetBasedOnType.
 */
using System;
using cyviRix.Framework.Util;

namespace cyviRix.Framework.Types
{
    [Serializable]
    public class PrmEntityIdentifier
    {
        public PrmEntityIdentifier()
        {
            // Creating the base here lets the setters that write to it run without a null check.
            PrmEntityBaseIdentifier = new PrmEntityBaseIdentifier();
        }

        public PrmEntityIdentifier(Guid uid, PrmEntityIdentifierType entityType)
        {
            PrmEntityBaseIdentifier = new PrmEntityBaseIdentifier();
            // Reset sets Undefined and Guid.Empty explicitly; SetBasedOnType keeps them when the
            // type matches none of its cases.
            Reset();
            this.SetBasedOnType(uid, entityType);
        }

        public PrmEntityIdentifier(Guid uid, PrmEntityIdentifierType entityType,
            PrmEntityBaseIdentifier prmEntityBaseIdentifier)
        {
            PrmEntityBaseIdentifier = new PrmEntityBaseIdentifier();
            Reset();
            this.SetBasedOnType(uid, entityType);
            // A supplied base replaces the one SetBasedOnType just filled, so its BaseType and Uid
            // hold even if they differ from the entity type; null keeps the filled base.
            if (prmEntityBaseIdentifier != null)
            {
                PrmEntityBaseIdentifier = prmEntityBaseIdentifier;
            }
        }

        public PrmEntityIdentifierType PrmEntityType { get; set; }
        public Guid Uid { get; set; }
        public PrmEntityBaseIdentifier PrmEntityBaseIdentifier { get; set; }

        public void Reset()
        {
            PrmEntityType = PrmEntityIdentifierType.Undefined;
            Uid = Guid.Empty;
        }

        public override string ToString()
        {
            var str = string.Format("EntityType {0} Uid: {1}", PrmEntityType.GetDescription(), Uid);
            // The public setter allows a null base, in which case only the entity part is
            // returned.
            if (PrmEntityBaseIdentifier == null) return str;
            return str + " " + PrmEntityBaseIdentifier.ToString();
        }
    }


    [Serializable]
    public class PrmEntityBaseIdentifier
    {
        /// <summary>
        /// Unlike the other constructor, this one does not call Reset, so BaseType keeps the enum's
        /// default value.
        /// </summary>
        public PrmEntityBaseIdentifier()
        {
        }

        public PrmEntityBaseIdentifier(Guid uid, PrmEntityBaseIdentifierType baseType)
        {
            Reset();
            this.SetBasedOnType(uid, baseType);
        }

        public PrmEntityBaseIdentifierType BaseType { get; set; }
        public Guid Uid { get; set; }


        public void Reset()
        {
            BaseType = PrmEntityBaseIdentifierType.Undefined;
            Uid = Guid.Empty;
        }

        public override string ToString()
        {
            return string.Format("BaseType: {0} Uid: {1}", BaseType.GetDescription(), Uid);
        }
    }

    public static class PrmEntityIdentifierTypeExtensions
    {
        public static bool IsAccountResponsibleParty(this PrmEntityIdentifier t)
        {
            return t.PrmEntityType == PrmEntityIdentifierType.AccountResponsibleParty;
        }

        public static Guid GetAccountResponsibleParty(this PrmEntityIdentifier t)
        {
            // Every getter here has this shape, so Guid.Empty cannot tell a type mismatch apart
            // from an unset Uid.
            if (!t.IsAccountResponsibleParty()) return Guid.Empty;
            return t.Uid;
        }

        public static void SetAccountResponsibleParty(this PrmEntityIdentifier t, Guid accountResponsiblePartyUid,
            PrmEntityBaseIdentifier prmEntityBaseIdentifier = null)
        {
            t.Uid = accountResponsiblePartyUid;
            t.PrmEntityType = PrmEntityIdentifierType.AccountResponsibleParty;
            // Unlike the other setters, this one writes nothing to the base unless a base is
            // passed, so an earlier Person or Corporation marking stays in place.
            if (prmEntityBaseIdentifier != null)
            {
                t.PrmEntityBaseIdentifier = prmEntityBaseIdentifier;
            }
        }


        public static Guid GetPatientUid(this PrmEntityIdentifier t)
        {
            if (!t.IsPatient()) return Guid.Empty;
            return t.Uid;
        }

        public static bool IsPatient(this PrmEntityIdentifier t)
        {
            return t.PrmEntityType == PrmEntityIdentifierType.Patient;
        }

        public static void SetPatient(this PrmEntityIdentifier t, Guid patientUid)
        {
            t.Uid = patientUid;
            t.PrmEntityType = PrmEntityIdentifierType.Patient;
            // The same Guid is written into the base as a person; a base set to null makes this
            // throw NullReferenceException.
            t.PrmEntityBaseIdentifier.SetPersonUid(patientUid);
        }

        public static Guid GetProviderUid(this PrmEntityIdentifier t)
        {
            if (!t.IsProvider()) return Guid.Empty;
            return t.Uid;
        }

        public static bool IsProvider(this PrmEntityIdentifier t)
        {
            return t.PrmEntityType == PrmEntityIdentifierType.Provider;
        }

        public static void SetProvider(this PrmEntityIdentifier t, Guid providerUid)
        {
            t.Uid = providerUid;
            t.PrmEntityType = PrmEntityIdentifierType.Provider;
            t.PrmEntityBaseIdentifier.SetPersonUid(providerUid);
        }

        public static Guid GetPrmUserUid(this PrmEntityIdentifier t)
        {
            if (!t.IsPrmUser()) return Guid.Empty;
            return t.Uid;
        }

        public static bool IsPrmUser(this PrmEntityIdentifier t)
        {
            return t.PrmEntityType == PrmEntityIdentifierType.PrmUser;
        }

        public static void SetPrmUser(this PrmEntityIdentifier t, Guid userUid)
        {
            t.Uid = userUid;
            t.PrmEntityType = PrmEntityIdentifierType.PrmUser;
            t.PrmEntityBaseIdentifier.SetPersonUid(userUid);
        }

        public static Guid GetMedicalServiceProvider(this PrmEntityIdentifier t)
        {
            if (!t.IsMedicalServiceProvider()) return Guid.Empty;
            return t.Uid;
        }

        public static bool IsMedicalServiceProvider(this PrmEntityIdentifier t)
        {
            return t.PrmEntityType == PrmEntityIdentifierType.MedicalServiceProvider;
        }

        public static void SetMedicalServiceProvider(this PrmEntityIdentifier t, Guid medicalServiceProviderUid)
        {
            t.Uid = medicalServiceProviderUid;
            t.PrmEntityType = PrmEntityIdentifierType.MedicalServiceProvider;
            // The corporation setters work like the person ones but mark the base as Corporation.
            t.PrmEntityBaseIdentifier.SetCorporationUid(medicalServiceProviderUid);
        }

        public static Guid GetEmployer(this PrmEntityIdentifier t)
        {
            if (!t.IsEmployer()) return Guid.Empty;
            return t.Uid;
        }

        public static bool IsEmployer(this PrmEntityIdentifier t)
        {
            return t.PrmEntityType == PrmEntityIdentifierType.Employer;
        }

        public static void SetEmployer(this PrmEntityIdentifier t, Guid employerUid)
        {
            t.Uid = employerUid;
            t.PrmEntityType = PrmEntityIdentifierType.Employer;
            t.PrmEntityBaseIdentifier.SetCorporationUid(employerUid);
        }


        public static Guid GetInsuranceCarrier(this PrmEntityIdentifier t)
        {
            if (!t.IsInsuranceCarrier()) return Guid.Empty;
            return t.Uid;
        }

        public static bool IsInsuranceCarrier(this PrmEntityIdentifier t)
        {
            return t.PrmEntityType == PrmEntityIdentifierType.InsuranceCarrier;
        }

        public static void SetInsuranceCarrier(this PrmEntityIdentifier t, Guid insuranceCarrierUid)
        {
            t.Uid = insuranceCarrierUid;
            t.PrmEntityType = PrmEntityIdentifierType.InsuranceCarrier;
            t.PrmEntityBaseIdentifier.SetCorporationUid(insuranceCarrierUid);
        }


        internal static void SetBasedOnType(this PrmEntityIdentifier t, Guid uid, PrmEntityIdentifierType prmEntityType)
        {
            // These are separate ifs, but each tests a different value, so at most one runs;
            // Undefined matches none and leaves the identifier unchanged. AccountResponsibleParty
            // is set here without a base, so the base keeps what it had.
            if (prmEntityType == PrmEntityIdentifierType.Patient) t.SetPatient(uid);
            if (prmEntityType == PrmEntityIdentifierType.Provider) t.SetProvider(uid);
            if (prmEntityType == PrmEntityIdentifierType.AccountResponsibleParty) t.SetAccountResponsibleParty(uid);
            if (prmEntityType == PrmEntityIdentifierType.PrmUser) t.SetPrmUser(uid);
            if (prmEntityType == PrmEntityIdentifierType.MedicalServiceProvider) t.SetMedicalServiceProvider(uid);
            if (prmEntityType == PrmEntityIdentifierType.Employer) t.SetEmployer(uid);
            if (prmEntityType == PrmEntityIdentifierType.InsuranceCarrier) t.SetInsuranceCarrier(uid);
        }
    }


    public static class PrmEntityBaseIdentifierExtensions
    {
        public static Guid GetCoporationUid(this PrmEntityBaseIdentifier bt)
        {
            // Returns Guid.Empty unless the base is marked Corporation.
            if (!bt.IsCorporation()) return Guid.Empty;
            return bt.Uid;
        }

        public static Guid GetPersonUid(this PrmEntityBaseIdentifier bt)
        {
            if (!bt.IsPerson()) return Guid.Empty;
            return bt.Uid;
        }

        public static bool IsCorporation(this PrmEntityBaseIdentifier bt)
        {
            return bt.BaseType == PrmEntityBaseIdentifierType.Corporation;
        }

        public static bool IsPerson(this PrmEntityBaseIdentifier bt)
        {
            return bt.BaseType == PrmEntityBaseIdentifierType.Person;
        }

        public static void SetCorporationUid(this PrmEntityBaseIdentifier bt, Guid corporationUid)
        {
            bt.Uid = corporationUid;
            bt.BaseType = PrmEntityBaseIdentifierType.Corporation;
        }

        public static void SetPersonUid(this PrmEntityBaseIdentifier bt, Guid personUid)
        {
            bt.Uid = personUid;
            bt.BaseType = PrmEntityBaseIdentifierType.Person;
        }

        internal static void SetBasedOnType(this PrmEntityBaseIdentifier bt, Guid uid,
            PrmEntityBaseIdentifierType baseType)
        {
            // Types other than Person and Corporation, such as Undefined, fall through the switch
            // and keep the values Reset set.
            switch (baseType)
            {
                case PrmEntityBaseIdentifierType.Person:
                    bt.SetPersonUid(uid);
                    break;
                case PrmEntityBaseIdentifierType.Corporation:
                    bt.SetCorporationUid(uid);
                    break;
            }
        }
    }
}
