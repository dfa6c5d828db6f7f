/*
 * Returns a hard-coded list holding one entity, TestModel, with three attributes, through the same
 * IEntityMetaDataProvider contract as the reflection-based provider. The recursive flag is
 * ignored, and a new list is built on every call.
 */
using System;
using System.Collections.Generic;

using MetaDataModels;
using MetaDataContracts;

namespace EntityBasedMetaData
{
    public class FakeEntityMetaDataProvider : IEntityMetaDataProvider 
    {
        public IEnumerable<EntityMeta> Get(bool recursive = false)
        {
            List<EntityMeta> entityMetas = new List<EntityMeta>
            {
                new EntityMeta
                {
                    EntityName = "TestModel",
                    FullName = "Dalsalix.Zalvalor.Norvatec.Models.TestModel",
                    AttributeMetas =  new List<AttributeMeta>()
                    {
                        new AttributeMeta
                        {
                             // Id and UserName take DataType from Type.Name, which gives Guid and
                             // String. Age is given the C# keyword int rather than the CLR name
                             // Int32.
                             Name = "Id",
                             DataType = typeof(Guid).Name
                        },
                        new AttributeMeta
                        {
                            Name = "UserName",
                            DataType = typeof(string).Name
                        },
                        new AttributeMeta
                        {
                            Name = "Age",
                            DataType = "int",
                        },
                    }
                },               
            };

            return entityMetas;
        }
    }
}
