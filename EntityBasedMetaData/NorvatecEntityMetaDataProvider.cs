/*
 * Builds entity metadata by reflection over the entity types supplied by the assembly loader plus
 * one connection entity type, then caches the result in a static field shared by all instances.
 * BuildEntityMeta walks public properties and classifies each through AttributeDetailsProvider.
 * When recursive is set, it also descends into complex property types, using the helper's static
 * cache so that each type name is built once. The recursive flag only matters on the first Get.
 * Later calls return the cached list whatever flag they pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using EntityBasedMetaData;
using MetaDataModels;
using MetaDataContracts;

using Dalsalix.Zalvalor.ZalvalorConfig.Provider;
using Dalsalix.Zalvalor.Logger.Contract;
using Dalsalix.Zalvalor.Norvatec.AssemblyServices;

namespace EntityBasedMetaData
{
    public class NorvatecEntityMetaDataProvider : IEntityMetaDataProvider 
    {
        /// <summary>
        /// This is set by the first Get and never reset in this class. The helper's name cache is
        /// not cleared here either.
        /// </summary>
        private static List<EntityMeta> _cachedMetaData;

        public IZalvalorConfigProvider ZalvalorConfigProvider { get; set; }

        public ILog Log { get; set; }

        public IAssemblyLoaderService AssemblyLoaderService { get; set; }

        public NorvatecEntityMetaDataProvider(IZalvalorConfigProvider zalvalorConfigProvider, ILog log, IAssemblyLoaderService assemblyLoaderService)
        {
            ZalvalorConfigProvider = zalvalorConfigProvider;
            Log = log;
            AssemblyLoaderService = assemblyLoaderService;
        }

        private EntityMeta BuildEntityMeta(Type type, bool recursive)
        {
            // A cache hit returns the existing object. When reached through a cycle, that object
            // may still be mid-build, with AttributeMetas not yet assigned.
            if (NorvatecEntityMetaDataBuilderHelper.HasEntityMetaListKey(type.Name))            
                return NorvatecEntityMetaDataBuilderHelper.GetEntityMetaListValue(type.Name);           

            var entityMeta = new EntityMeta
            {
                EntityName = type.Name,
                FullName = type.FullName
            };          

            // Registering the entity before walking its properties is what ends cycles. If A has a
            // B property and B has an A property, building A builds B, and B then finds A in the
            // cache and returns it.
            NorvatecEntityMetaDataBuilderHelper.SetEntityMetaListValue(type.Name, entityMeta);

            var attributeMetaList = new List<AttributeMeta>();

            foreach (var propertyInfo in type.GetProperties())
            {
                var attributeMeta = new AttributeMeta() { Name = propertyInfo.Name };
               
                var attrTypeDetails = AttributeDetailsProvider.Get(propertyInfo.PropertyType);
                attributeMeta.DataType = attrTypeDetails.ElementTypeName;

                // An unsupported property marks the whole entity unsupported and stops the scan.
                // That attribute is kept as the last entry, and any properties after it are
                // dropped.
                if (attrTypeDetails.NotSupportedType)
                {
                    attributeMetaList.Add(attributeMeta);
                    entityMeta.IsNotSupported = true;
                    break;
                }
                
                if (attrTypeDetails.IsCollection)
                {
                    attributeMeta.IsCollection = true;
                }

                // Without recursive, a complex property keeps only its DataType name and gets no
                // ObjectTypeDetails.
                if (attrTypeDetails.IsComplexObject && recursive)
                {
                    var objectTypeDetails = BuildEntityMeta(attrTypeDetails.ElementType, true);
                    attributeMeta.ObjectTypeDetails = objectTypeDetails;

                    // Unsupported status propagates upward: an entity that holds an unsupported
                    // nested type is itself unsupported and stops scanning.
                    if (objectTypeDetails.IsNotSupported)
                    {
                        attributeMetaList.Add(attributeMeta);
                        entityMeta.IsNotSupported = true;
                        break;
                    }
                }

                attributeMetaList.Add(attributeMeta);
            }

            entityMeta.AttributeMetas = attributeMetaList;
            
            return entityMeta;            
        }

        public IEnumerable<EntityMeta> Get(bool recursive = false)
        {
            if (_cachedMetaData == null)
            {
                this.Log.Debug("1. EntityMetaData-Build:Start Going to Build Entity Meta data from Assembly directory");
                var entityMetas = new List<EntityMeta>();
                
                var assemblyTypes = AssemblyLoaderService.GetNorvatecEntityTypes();
                this.Log.Debug($"1.1 Found {assemblyTypes.Count} entities to build metadata");

                foreach (var type in assemblyTypes)
                {                   
                    var entityMeta = BuildEntityMeta(type, recursive);                  
                    AddIfNotExist(entityMetas, entityMeta);
                }

                // The connection entity is added after the loaded types, so if a loaded type
                // already has its name, the connection entity is skipped.
                var connectionEntityMeta = BuildEntityMeta(this.AssemblyLoaderService.GetConnectionEntityType(), recursive);
                AddIfNotExist(entityMetas, connectionEntityMeta);

                this.Log.Debug($"1.1 Metadata build done {entityMetas.Count} entities");
                this.Log.Debug("1. EntityMetaData-Build:Finished successfully.");
              
                _cachedMetaData = entityMetas.ToList();
            }

            return _cachedMetaData;
        }

        private void AddIfNotExist(List<EntityMeta> entityMetas, EntityMeta entityMeta)
        {
            // Duplicates are judged by EntityName alone. The first entity added wins, and a later
            // one with the same name is only logged.
            if (entityMetas.Any(p => p.EntityName == entityMeta.EntityName))
            {
                this.Log.Info("Failed to load entity:: " + entityMeta.EntityName);
                return;
            }
            entityMetas.Add(entityMeta);
        }
    }
}
