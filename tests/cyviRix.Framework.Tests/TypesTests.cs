/*
 * Unit tests, with no server involved, for PrmDateTime's conversions and null handling,
 * PrmEntityIdentifier's mapping from entity type to base type, resolving serialized uid/type pairs
 * to Types, and the XML stream round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using cyviRix.Framework.Types;
using cyviRix.Framework.Xml;
using Neo.Core;
using Xunit;

namespace cyviRix.Framework.Tests
{
    public class PrmDateTimeTests
    {
        [Fact]
        public void ConvertsBetweenDateTimeNeoDateAndNullableDateTime()
        {
            // Converting to NeoDate drops the time: 2024-02-29 10:30 becomes midnight, and
            // converting back gives a date-only PrmDateTime. The DateTime? conversion keeps the
            // 10:30, and Null becomes null.
            var date = new PrmDateTime(2024, 2, 29, 10, 30, 0);
            NeoDate neo = date;
            Assert.Equal(new DateTime(2024, 2, 29), neo.DateTime);
            PrmDateTime back = neo;
            Assert.Equal(new PrmDateTime(2024, 2, 29), back);
            Assert.Equal(new DateTime(2024, 2, 29, 10, 30, 0), (DateTime?)date);
            Assert.Null((DateTime?)PrmDateTime.Null);
        }

        [Fact]
        public void ObjectConstructorMapsNullDbNullStringAndNeoDate()
        {
            // null and DBNull give no value, strings are parsed, and NeoDates are copied. An
            // unparsable string throws FormatException, and an unsupported type such as an int
            // throws ApplicationException.
            Assert.False(new PrmDateTime((object)null).HasValue);
            Assert.False(new PrmDateTime(DBNull.Value).HasValue);
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), new PrmDateTime((object)"2020-05-06T07:08:09").DateTime);
            Assert.Equal(new DateTime(2021, 1, 2), new PrmDateTime((object)new NeoDate(new DateTime(2021, 1, 2))).DateTime);
            Assert.Throws<FormatException>(() => new PrmDateTime((object)"not a date"));
            Assert.Throws<ApplicationException>(() => new PrmDateTime((object)42));
        }

        [Fact]
        public void BothEndsOfTheRangeHaveNoValueAndConvertToNeoDateNull()
        {
            // Min and Max both count as "no value", and Max converts to a NeoDate that also has no
            // value.
            Assert.False(PrmDateTime.Min.HasValue);
            Assert.False(PrmDateTime.Max.HasValue);
            Assert.False(((NeoDate)PrmDateTime.Max).HasValue);
            Assert.False(((PrmDateTime)NeoDate.Null).HasValue);
        }

        [Fact]
        public void EqualsComparesNeoDateAgainstTheDatePartOnly()
        {
            // 10:30 on 2022-03-04 equals a NeoDate of that day, but not a plain DateTime at
            // midnight of that day, nor a NeoDate of the next day.
            var date = new PrmDateTime(2022, 3, 4, 10, 30, 0);
            Assert.True(date.Equals(new NeoDate(new DateTime(2022, 3, 4))));
            Assert.False(date.Equals(new DateTime(2022, 3, 4)));
            Assert.False(date.Equals(new NeoDate(new DateTime(2022, 3, 5))));
        }
    }

    public class PrmEntityIdentifierTests
    {
        [Fact]
        public void ConstructorSetsEntityAndBaseIdentifier()
        {
            var uid = Guid.NewGuid();
            var id = new PrmEntityIdentifier(uid, PrmEntityIdentifierType.Employer);
            Assert.Equal(uid, id.GetEmployer());
            Assert.Equal(Guid.Empty, id.GetPatientUid());
            Assert.Equal(uid, id.PrmEntityBaseIdentifier.GetCoporationUid());
            // An Employer uid also becomes the Corporation base uid, and ToString shows both
            // halves in this exact format.
            Assert.Equal("EntityType Employer Uid: " + uid + " BaseType: Corporation Uid: " + uid, id.ToString());
        }

        [Theory]
        [InlineData(PrmEntityIdentifierType.Patient, PrmEntityBaseIdentifierType.Person)]
        [InlineData(PrmEntityIdentifierType.Provider, PrmEntityBaseIdentifierType.Person)]
        [InlineData(PrmEntityIdentifierType.PrmUser, PrmEntityBaseIdentifierType.Person)]
        [InlineData(PrmEntityIdentifierType.MedicalServiceProvider, PrmEntityBaseIdentifierType.Corporation)]
        [InlineData(PrmEntityIdentifierType.Employer, PrmEntityBaseIdentifierType.Corporation)]
        [InlineData(PrmEntityIdentifierType.InsuranceCarrier, PrmEntityBaseIdentifierType.Corporation)]
        [InlineData(PrmEntityIdentifierType.AccountResponsibleParty, PrmEntityBaseIdentifierType.Undefined)]
        [InlineData(PrmEntityIdentifierType.Undefined, PrmEntityBaseIdentifierType.Undefined)]
        public void EachSetterSetsItsBaseType(PrmEntityIdentifierType type, PrmEntityBaseIdentifierType baseType)
        {
            // Each row checks one setter: person-like types map to Person, organisations to
            // Corporation, and the remaining two to Undefined.
            var id = new PrmEntityIdentifier(Guid.NewGuid(), type);
            Assert.Equal(type, id.PrmEntityType);
            Assert.Equal(baseType, id.PrmEntityBaseIdentifier.BaseType);
        }

        [Fact]
        public void AccountResponsiblePartyKeepsThePreviousBaseIdentifier()
        {
            var person = Guid.NewGuid();
            var id = new PrmEntityIdentifier(person, PrmEntityIdentifierType.Patient);
            // Setting the responsible party changes the entity type but keeps the Patient's Person
            // base with its uid.
            id.SetAccountResponsibleParty(Guid.NewGuid());
            Assert.True(id.IsAccountResponsibleParty());
            Assert.Equal(person, id.PrmEntityBaseIdentifier.GetPersonUid());
        }
    }

    public class UidTypeConversionAndXmlTests
    {
        [Fact]
        public void ConvertsSerializableListResolvingPartialTypeNames()
        {
            var uid = Guid.NewGuid();
            // The first name carries an assembly; the second is namespace-qualified only and must
            // still resolve. An unknown name throws TypeLoadException rather than giving null.
            var list = InstanceUidWithObjectTypeConversion.ToUidWithObjectTypeList<InstanceUidWithObjectType>(
                new List<SerializeableInstanceUidWithObjectType>
                {
                    new SerializeableInstanceUidWithObjectType { ObjectType = "cyviRix.Framework.Types.PrmDateTime, cyviRix.Framework", Uid = uid },
                    new SerializeableInstanceUidWithObjectType { ObjectType = "Neo.Core.NeoDate" }
                });
            Assert.Equal(typeof(PrmDateTime), list[0].ObjectType);
            Assert.Equal(uid, list[0].Uid);
            Assert.Equal(typeof(NeoDate), list[1].ObjectType);
            Assert.Throws<TypeLoadException>(() => InstanceUidWithObjectTypeConversion.ConvertInstanceUidWithObjectTypeInstance<InstanceUidWithObjectType>(
                new SerializeableInstanceUidWithObjectType { ObjectType = "No.Such.Type" }));
        }

        [Fact]
        public void SerializeXmlObjectRoundTrips()
        {
            var item = new SerializeableInstanceUidWithObjectType { ObjectType = "A.B", Uid = Guid.NewGuid() };
            // The stream from ToStream is read back directly, and both fields must survive the
            // round trip.
            using (Stream stream = SerializeXmlObject.ToStream(item))
            {
                var back = SerializeXmlObject.FromStream<SerializeableInstanceUidWithObjectType>(stream);
                Assert.Equal(item.ObjectType, back.ObjectType);
                Assert.Equal(item.Uid, back.Uid);
            }
        }
    }
}
