using System.Collections.Generic;
using AutoMapper;
using VelvaTo.XD.Extensions;
using XDPeople.Data;

namespace VelvaTo.XD.Controllers {
    /// <summary>
    /// Clase controlador de los perfiles de Automappers de Repositorios
    /// </summary>
    public partial class RepositoriesMappingProfileController {

        /// <summary>
        /// Holds its own clone of the current database rather than sharing Db.CurrentDatabase.
        /// </summary>
        private readonly DbUniversal _DbContext;

        /// <summary>
        /// Configuracion
        /// </summary>
        public MapperConfiguration Configuration { get; private set; }
        /// <summary>
        /// Skip stock item
        /// </summary>
        public bool ItemSkipStock { get; set; } = false;
        /// <summary>
        /// Skip precio item
        /// </summary>
        public bool ItemSkipPrice { get; set; } = false;

        /// <summary>
        /// Constructor de la clase
        /// </summary>
        public RepositoriesMappingProfileController() {
            // Configuration is built before the database clone is taken, so mapping setup does not
            // depend on _DbContext.
            CreateMapping();
            _DbContext = Db.CurrentDatabase.Clone();
        }

        /// <summary>
        /// Map x coleccion (safe)
        /// </summary>
        public IEnumerable<TDestination> MapListSafe<TSource, TDestination>(IEnumerable<TSource> list) {
            // A new mapper is created from Configuration on every call, so the mapping set up in
            // the constructor is used. Entries that fail to map are handled by
            // MapperSafeExtensions instead of failing the whole list.
            return MapperSafeExtensions.MapListSafe<TSource, TDestination>(Configuration.CreateMapper(), list);
        }

    }
}
